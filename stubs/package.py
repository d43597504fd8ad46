#!/usr/bin/env python3
"""Stand-in game package builder: zips the small install-root image in stubs/package/ (the game's
WindowsClient/CyberClient.exe is a shell script stored with mode 0755) and adds
WindowsClient/version_hash.txt holding the given version.

Usage: stubs/package.py VERSION OUTPUT.zip
"""
import os
import sys
import zipfile

IMAGE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "package")


def main(version, output):
    with zipfile.ZipFile(output, "w", zipfile.ZIP_DEFLATED) as archive:
        for folder, _, files in os.walk(IMAGE):
            for name in sorted(files):
                path = os.path.join(folder, name)
                entry = zipfile.ZipInfo(os.path.relpath(path, IMAGE).replace(os.sep, "/"))
                entry.external_attr = (0o100000 | (os.stat(path).st_mode & 0o777)) << 16
                entry.compress_type = zipfile.ZIP_DEFLATED
                with open(path, "rb") as source:
                    archive.writestr(entry, source.read())
        version_entry = zipfile.ZipInfo("WindowsClient/version_hash.txt")
        version_entry.external_attr = 0o100644 << 16
        archive.writestr(version_entry, version + "\n")


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit(__doc__)
    main(sys.argv[1], sys.argv[2])
