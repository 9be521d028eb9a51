/*
 * Picks the bitmap resource that draws each kind of entity, while EntityData bundles a kind with a
 * step size and a follow flag, defaulting to Like, 1 and false.
 */
using Telvorix.Properties;

using System.Drawing;

namespace Telvorix {
    public static class Entity {

        public static Bitmap GetSprite(EntityType type) {
            switch(type) {
                case EntityType.Anpep:
                    return Resources.dorvinor;
                case EntityType.Favorite:
                    return Resources.favorite;
                case EntityType.Follower:
                    return Resources.follower;
                case EntityType.MaxPc:
                    return Resources.maxpc;
                case EntityType.Plus10:
                    return Resources.plus10;
                case EntityType.Lock:
                    return Resources._lock;
            }
            // Like, and any other kind without its own case above, falls through to the like
            // sprite.
            return Resources.like;
        }
    }

    public class EntityData {
        public EntityType type = EntityType.Like;
        public uint stepSize = 1;
        public bool followGhost = false;
        /// <summary>
        /// The optional parameters repeat the field defaults, so new EntityData() gives a Like
        /// entity with step size 1 that does not follow.
        /// </summary>
        public EntityData(EntityType _type = EntityType.Like, uint _stepSize = 1, bool _followGhost = false) {
            this.type = _type;
            this.stepSize = _stepSize;
            this.followGhost = _followGhost;
        }
    }

}
