"""Stand-in for the clip.share service, on 127.0.0.1: the OAuth 1.0a provider under /_ah/, the account and
the thrown items, kept in memory. Its authorize step stands in for the sign-in service and approves the
one account given at the start. Every request but the browser's is checked for its HMAC-SHA1 signature.

    python3 stubs/server.py PORT EMAIL
"""
import base64, hashlib, hmac, os, re, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, unquote, urlencode, urlsplit

AUTH_CS = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Auth.cs")).read()
CONSUMER_KEY = re.search(r'CONSUMER_KEY = "(.*?)"', AUTH_CS).group(1)
CONSUMER_SECRET = re.search(r'CONSUMER_SECRET = "(.*?)"', AUTH_CS).group(1)

tokens = {}  # token -> {"secret", "callback", "verifier", "email", "access"}
items = {}   # e-mail -> the last thrown item


def enc(value):
    return quote(value, safe="-._~")


class Service(BaseHTTPRequestHandler):

    def signed_token(self, oauth, params):
        """Checks the request's signature per RFC 5849 and returns its token's record ({} for none)."""
        oauth = dict(oauth)
        signature = oauth.pop("oauth_signature", "")
        token = tokens.get(oauth["oauth_token"]) if "oauth_token" in oauth else {}
        if token is None or oauth.get("oauth_consumer_key") != CONSUMER_KEY:
            return None
        pairs = sorted((enc(k), enc(v)) for k, v in list(oauth.items()) + params)
        base = "&".join([self.command, enc("http://" + self.headers["Host"] + urlsplit(self.path).path),
                         enc("&".join(k + "=" + v for k, v in pairs))])
        key = enc(CONSUMER_SECRET) + "&" + enc(token.get("secret", ""))
        expected = base64.b64encode(hmac.new(key.encode(), base.encode(), hashlib.sha1).digest()).decode()
        return token if hmac.compare_digest(expected, signature) else None

    def reply(self, status, body="", headers=()):
        data = body.encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def new_token(self, **record):
        token = secrets.token_urlsafe(16)
        tokens[token] = dict(record, secret=secrets.token_urlsafe(16))
        return token

    def do_GET(self, form=()):
        url = urlsplit(self.path)
        path, query = url.path, parse_qsl(url.query, keep_blank_values=True)
        if path == "/oauth-callback.html":
            return self.reply(200, "<html><body>clip.share</body></html>", [("Content-Type", "text/html")])
        if path == "/_ah/OAuthAuthorizeToken":
            request = dict(query).get("oauth_token")
            token = tokens.get(request)
            if token is None or token["access"]:
                return self.reply(401)
            token.update(verifier=secrets.token_urlsafe(8), email=EMAIL)
            callback = token["callback"] + "?" + urlencode({"oauth_token": request, "oauth_verifier": token["verifier"]})
            return self.reply(302, headers=[("Location", callback)])

        auth = {k: unquote(v) for k, v in re.findall(r'(\w+)="([^"]*)"', self.headers.get("Authorization", ""))}
        token = self.signed_token(auth, query + list(form))
        if token is None:
            return self.reply(401)
        if path == "/_ah/OAuthGetRequestToken" and "oauth_callback" in auth:
            request = self.new_token(callback=auth["oauth_callback"], verifier=None, email=None, access=False)
            return self.reply(200, urlencode({"oauth_token": request, "oauth_token_secret": tokens[request]["secret"],
                                              "oauth_callback_confirmed": "true"}))
        if path == "/_ah/OAuthGetAccessToken" and token and not token["access"] and token["verifier"] \
                and auth.get("oauth_verifier") == token["verifier"]:
            del tokens[auth["oauth_token"]]
            access = self.new_token(email=token["email"], access=True)
            return self.reply(200, urlencode({"oauth_token": access, "oauth_token_secret": tokens[access]["secret"]}))
        if not (token and token["access"]):
            return self.reply(401)
        if path == "/api/account":
            return self.reply(200, token["email"])
        if path == "/api/push" and self.command == "POST":
            items[token["email"]] = dict(form).get("item", "")
            return self.reply(200)
        if path == "/api/retrieve":
            return self.reply(200, items[token["email"]]) if token["email"] in items else self.reply(404)
        return self.reply(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        self.do_GET(parse_qsl(body, keep_blank_values=True))


if __name__ == "__main__":
    EMAIL = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Service).serve_forever()
