#!/usr/bin/env python3
# Stand-in for the release server that Aldalix downloads announce/whatsnew.json from. It serves
# the files of a folder (stubs/releases by default) on 127.0.0.1 at the port given, as the proxy
# that the door's http_proxy names: a request for http://any.host/a/b gets the folder's a/b.
# Usage: release-server.py PORT [FOLDER]
import http.server, os, sys, urllib.parse

root = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "releases")

class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=root, **kwargs)

    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
