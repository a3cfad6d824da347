#!/usr/bin/env python3
"""Makes a release for the stand-ins, as the real build makes one: the package (a zip with its nuspec and the
app stand-in built from app.c), the one-file Setup.exe (the Velopack stand-in with the package appended) and
the feed JSON that the setup reads, with the real byte counts.

    pack.py VERSION OUT [--id SybedorDev.Hub] [--exe SolvaRo.exe] [--title SolvaRo] [--velopack Update.exe]
"""
import argparse, json, os, struct, subprocess, zipfile

here = os.path.dirname(os.path.abspath(__file__))
a = argparse.ArgumentParser()
a.add_argument("version")
a.add_argument("out")
a.add_argument("--id", default="SybedorDev.Hub")
a.add_argument("--exe", default="SolvaRo.exe")
a.add_argument("--title", default="SolvaRo")
a.add_argument("--velopack", default=os.path.join(here, "Velopack", "bin", "Debug", "net48", "Update.exe"))
o = a.parse_args()

os.makedirs(o.out, exist_ok=True)
app = os.path.join(o.out, "app")
subprocess.run(["gcc", "-O2", "-o", app, os.path.join(here, "app.c")], check=True)

nuspec = ("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<package><metadata><id>%s</id><version>%s</version>"
          "<title>%s</title><mainExe>%s</mainExe></metadata></package>\n" % (o.id, o.version, o.title, o.exe))
package = "%s-%s-full.nupkg" % (o.id, o.version)
with zipfile.ZipFile(os.path.join(o.out, package), "w", zipfile.ZIP_DEFLATED) as z:
    z.writestr(o.id + ".nuspec", nuspec)
    z.write(app, "lib/app/" + o.exe)
app_bytes = os.path.getsize(app) + len(nuspec)
os.remove(app)

data = open(os.path.join(o.out, package), "rb").read()
setup = "%s-Setup.exe" % o.id
with open(os.path.join(o.out, setup), "wb") as f:
    f.write(open(o.velopack, "rb").read() + data + struct.pack("<q", len(data)) + b"VPKSETUP")

feed = {"version": o.version, "title": o.title, "exe": o.exe, "package": package, "setup": setup,
        "packageBytes": len(data), "appBytes": app_bytes}
with open(os.path.join(o.out, "feed.json"), "w") as f:
    json.dump(feed, f, indent=2)
print(os.path.join(o.out, "feed.json"))
