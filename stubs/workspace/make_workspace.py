#!/usr/bin/env python3
# Stands in for the tool that publishes a workspace: builds the remote workspace layout from full copies of each version.
"""Usage: make_workspace.py SOURCE OUT

SOURCE/builds/<version>/   full copy of the application at each version
SOURCE/updater/<version>/  optional, the launcher's own files (only the newest is published)
SOURCE/patchnotes.json     optional, copied as is
"""
import gzip
import hashlib
import json
import os
import re
import shutil
import struct
import sys


def version_key(v):
    return tuple(int(p) for p in v.split('.'))


def versions_in(folder):
    if not os.path.isdir(folder):
        return []
    names = [n for n in os.listdir(folder) if os.path.isdir(os.path.join(folder, n))]
    return sorted(names, key=version_key)


def read_tree(root):
    """Returns {relative '/' path: bytes} for every file under root."""
    files = {}
    for folder, dirs, names in os.walk(root):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(folder, name)
            rel = os.path.relpath(full, root).replace(os.sep, '/')
            with open(full, 'rb') as f:
                files[rel] = f.read()
    return files


def write_bytes(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data)


def write_json(path, obj):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'w', encoding='utf-8') as f:
        json.dump(obj, f, indent=2, ensure_ascii=False)
        f.write('\n')


def compress(data):
    return gzip.compress(data, mtime=0)


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def artifact_names(paths):
    """A flat, URL-safe name per path, unique within the set."""
    names, used = {}, set()
    for p in sorted(paths):
        base = re.sub(r'[^A-Za-z0-9._-]', '_', p.replace('/', '__'))
        name, n = base + '.gz', 1
        while name.lower() in used:
            n += 1
            name = '%s~%d.gz' % (base, n)
        used.add(name.lower())
        names[p] = name
    return names


def publish_files(files, artifacts_dir):
    """Writes one gzip artifact per file and returns the manifest file entries."""
    names = artifact_names(files)
    entries = []
    for path in sorted(files):
        data = files[path]
        packed = compress(data)
        write_bytes(os.path.join(artifacts_dir, names[path]), packed)
        entries.append({'Path': path, 'Size': len(data), 'CompressedSize': len(packed),
                        'Hash': sha256(data), 'ArtifactName': names[path]})
    return entries


def common_prefix_length(a, b):
    n, i, step = min(len(a), len(b)), 0, 65536
    while i + step <= n and a[i:i + step] == b[i:i + step]:
        i += step
    while i < n and a[i] == b[i]:
        i += 1
    return i


def make_delta(old, new):
    """Delta: the common prefix as one copy command, the rest of the new file as one data command."""
    prefix = common_prefix_length(old, new)
    out = b''
    if prefix:
        out += b'C' + struct.pack('<qq', 0, prefix)
    if len(new) > prefix:
        out += b'D' + struct.pack('<q', len(new) - prefix) + new[prefix:]
    return out


def main():
    if len(sys.argv) != 3:
        sys.exit(__doc__)
    source, out = sys.argv[1], sys.argv[2]
    os.makedirs(out, exist_ok=True)
    index = {'Builds': [], 'Patches': [], 'AvailableUpdater': None}

    trees, manifests = {}, {}
    for v in versions_in(os.path.join(source, 'builds')):
        trees[v] = read_tree(os.path.join(source, 'builds', v))
        folder = os.path.join(out, 'builds', v)
        entries = publish_files(trees[v], os.path.join(folder, 'artifacts'))
        manifests[v] = {e['Path']: e for e in entries}
        write_json(os.path.join(folder, 'build.json'), {'BuildVersion': v, 'Files': entries})
        index['Builds'].append({'Version': v, 'Size': sum(e['CompressedSize'] for e in entries)})

    versions = list(trees)
    for old_v, new_v in zip(versions, versions[1:]):
        old, new, new_manifest = trees[old_v], trees[new_v], manifests[new_v]
        folder = os.path.join(out, 'patches', '%s_%s' % (old_v, new_v))
        adds, updates, deletes, size = [], [], [], 0
        changed = [p for p in sorted(new) if p in old and old[p] != new[p]]
        names = artifact_names(changed)
        for path in sorted(new):
            if path not in old:
                e = new_manifest[path]
                adds.append({'Path': path, 'Size': e['Size'], 'CompressedSize': e['CompressedSize'],
                             'ArtifactName': e['ArtifactName']})
                size += e['CompressedSize']
            elif path in names:
                packed = compress(make_delta(old[path], new[path]))
                write_bytes(os.path.join(folder, 'artifacts', names[path]), packed)
                updates.append({'Path': path, 'Size': len(new[path]), 'ArtifactName': names[path]})
                size += len(packed)
        deletes = [{'Path': p} for p in sorted(old) if p not in new]
        write_json(os.path.join(folder, 'patch.json'), {
            'VersionFrom': old_v, 'VersionTo': new_v, 'ArtifactsSize': size,
            'AddOperations': adds, 'UpdateOperations': updates, 'DeleteOperations': deletes})
        index['Patches'].append({'From': old_v, 'To': new_v, 'Size': size})

    updaters = versions_in(os.path.join(source, 'updater'))
    if updaters:
        v = updaters[-1]
        folder = os.path.join(out, 'updater')
        entries = publish_files(read_tree(os.path.join(source, 'updater', v)), os.path.join(folder, 'artifacts'))
        write_json(os.path.join(folder, 'updater.json'), {'Version': v, 'Files': entries})
        index['AvailableUpdater'] = {'Version': v}

    notes = os.path.join(source, 'patchnotes.json')
    if os.path.isfile(notes):
        shutil.copyfile(notes, os.path.join(out, 'patchnotes.json'))
    write_json(os.path.join(out, 'index.json'), index)


if __name__ == '__main__':
    main()
