#!/usr/bin/env python3
"""Rewrites src/Pending.props: builds src/Hi.csproj and leaves out, one round after
another, every first-commit file that the compiler reports an error in, until the
rest builds. Run from the project root: python3 tools/pending.py [--keep]
--keep starts from the present list instead of from an empty one. The files named in
tools/keep-out.txt (other copies of a class built elsewhere) are always left out."""
import os, re, subprocess, sys

PROPS = "src/Pending.props"
KEEP_OUT = "tools/keep-out.txt"
FIRST = "97c12d21e922bd8ff6461bcf1e4a89c506d67f41"
ERR = re.compile(r"^(.*?)\((\d+),(\d+)\): error (\w+):")


def write(files):
    lines = ['<Project>', '  <ItemGroup>']
    for f in sorted(files):
        lines.append(f'    <Compile Remove="{f}" />')
    lines += ['  </ItemGroup>', '</Project>', '']
    open(PROPS, "w").write("\n".join(lines))


def read():
    return set(re.findall(r'<Compile Remove="([^"]+)"', open(PROPS).read())) if os.path.exists(PROPS) else set()


def keep_out():
    if not os.path.exists(KEEP_OUT):
        return set()
    return {l.split("#")[0].strip() for l in open(KEEP_OUT)} - {""}


def first_commit_files():
    out = subprocess.run(["git", "ls-tree", "-r", "--name-only", FIRST, "src"], capture_output=True, text=True).stdout.split()
    return {os.path.relpath(p, "src") for p in out if p.endswith(".cs")}


def build():
    r = subprocess.run(["dotnet", "build", "src/Hi.csproj", "-nologo", "-clp:NoSummary", "-v:q"],
                       capture_output=True, text=True)
    bad, other = set(), []
    for line in r.stdout.splitlines():
        m = ERR.match(line.strip())
        if not m:
            continue
        path = os.path.relpath(os.path.abspath(m.group(1)), os.path.abspath("src"))
        bad.add(path)
        other.append(line.strip())
    return r.returncode, bad, other


def main():
    tracked = first_commit_files()
    pending = (read() if "--keep" in sys.argv else set()) | keep_out()
    rnd = 0
    while True:
        write(pending)
        rc, bad, lines = build()
        rnd += 1
        movable = {b for b in bad if b in tracked and b not in pending}
        print(f"round {rnd}: {len(bad)} files with errors, {len(movable)} left out now, {len(pending)} before", flush=True)
        if rc == 0:
            break
        if not movable:
            print("errors outside the first-commit files:")
            print("\n".join(sorted(set(lines))[:60]))
            return 1
        pending |= movable
    print(f"pending: {len(pending)} files")
    return 0


if __name__ == "__main__":
    sys.exit(main())
