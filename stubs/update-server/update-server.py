#!/usr/bin/env python3
"""Stand-in for the update server: zips a folder into package.zip, writes manifest.json for it
(version, size, SHA-256, and the signature given, empty by default) and serves both over HTTP on
127.0.0.1. Point UpdateManifestUrl in settings.json at http://127.0.0.1:PORT/manifest.json.
No signing key exists here, so an install of the served package is refused for its signature."""
import argparse, functools, hashlib, http.server, json, os, shutil, tempfile

parser = argparse.ArgumentParser()
parser.add_argument("folder", help="the files of the new version")
parser.add_argument("--version", default="9.0.0")
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--signature", default="")
args = parser.parse_args()

root = tempfile.mkdtemp(prefix="mediatagger_updates_")
package = shutil.make_archive(os.path.join(root, "package"), "zip", args.folder)
data = open(package, "rb").read()
with open(os.path.join(root, "manifest.json"), "w") as manifest:
    json.dump({"version": args.version, "packageUrl": "package.zip", "size": len(data),
               "sha256": hashlib.sha256(data).hexdigest(), "signature": args.signature}, manifest)
print(f"Serving version {args.version} at http://127.0.0.1:{args.port}/manifest.json", flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()
