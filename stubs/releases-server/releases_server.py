#!/usr/bin/env python3
"""Stand-in for GitHub's releases API, for RomSieve's update check on a machine without internet.

Answers GET /repos/{owner}/{repo}/releases/latest with the newest release of the JSON file it is
given (a list of release objects: tag_name, name, body, html_url, published_at, prerelease, draft),
skipping drafts and prereleases as GitHub does; 404 when there is none. The file is re-read on every
request. Point RomSieve at it with ROMSIEVE_UPDATE_API=http://127.0.0.1:<port>/

    python3 stubs/releases-server/releases_server.py stubs/releases-server/releases.json --port 8765
"""
import argparse, json, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LATEST = re.compile(r"^/repos/[^/]+/[^/]+/releases/latest/?$")


def latest(path):
    try:
        with open(path, encoding="utf-8") as f:
            data = json.load(f)
    except (OSError, ValueError):
        return None
    releases = data if isinstance(data, list) else [data]
    published = [r for r in releases if isinstance(r, dict) and not r.get("draft") and not r.get("prerelease")]
    return max(published, key=lambda r: r.get("published_at") or "", default=None)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("releases", help="JSON file: a list of releases (or one release)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            release = latest(args.releases) if LATEST.match(self.path.split("?")[0]) else None
            body = json.dumps(release if release else {"message": "Not Found"}).encode()
            self.send_response(200 if release else 404)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print(f"releases server on http://{args.host}:{server.server_port}/ serving {args.releases}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
