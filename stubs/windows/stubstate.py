# Stand-in support (Linux only, not part of the product): state files of the tool stand-ins in
# bin/, in the folder TELVORIX_STUBS (default /tmp/telvorix-stubs), seeded on first use from the
# data file of the same name beside this one.
import json, os, shutil

def path(name):
    folder = os.environ.get("TELVORIX_STUBS") or "/tmp/telvorix-stubs"
    os.makedirs(folder, exist_ok=True)
    p = os.path.join(folder, name)
    if not os.path.exists(p):
        shutil.copy(os.path.join(os.path.dirname(os.path.abspath(__file__)), name), p)
    return p

def load(name):
    with open(path(name)) as f:
        return json.load(f)

def save(name, data):
    p = path(name)
    with open(p + ".tmp", "w") as f:
        json.dump(data, f, indent=2)
    os.replace(p + ".tmp", p)
