#!/usr/bin/env python3
"""Patch packaging stand-in: zips a patch folder (patch-config.json, patch-manifest.xml,
files/<Module>/...) and appends it to a copy of the built executable as
[zip][Int64 length, little-endian][UTF-8 "VELRIRO_PATCH_DATA"], where EmbeddedDataLoader finds it.

usage: pack.py <patch folder> <built executable> <packed executable>
"""
import io, os, shutil, stat, struct, sys, zipfile

MARKER = b"VELRIRO_PATCH_DATA"


def main(patch_dir, exe, out):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, _, names in os.walk(patch_dir):
            for name in sorted(names):
                path = os.path.join(folder, name)
                archive.write(path, os.path.relpath(path, patch_dir).replace(os.sep, "/"))
    payload = data.getvalue()
    shutil.copyfile(exe, out)
    with open(out, "ab") as packed:
        packed.write(payload + struct.pack("<q", len(payload)) + MARKER)
    os.chmod(out, os.stat(out).st_mode | stat.S_IXUSR | stat.S_IXGRP | stat.S_IXOTH)


if __name__ == "__main__":
    if len(sys.argv) != 4:
        sys.exit(__doc__)
    main(*sys.argv[1:])
