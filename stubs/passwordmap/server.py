#!/usr/bin/env python3
"""Stand-in for the Password Map service: a small working server for this machine only.

It keeps accounts, tokens (devices), the vault's key parameters and wrapped key, the items with
their revisions and change feed, and the vault epoch, in memory, and checks the auth proofs the
client sends (it stores a salted hash of each). It holds no plaintext: items arrive sealed.

    python3 server.py PORT [--account USER:PASSWORD ...] [--signin-limit N]

--account makes an account as the website leaves a new or reset one: it has only the password the
website set, and no vault, so the client's recovery flow (POST /reset/new-vault) creates the vault.
--signin-limit is how many sign-ins one user may make a minute before 429 (default 10).
"""
import hashlib, hmac, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

MAX_CHANGES, MAX_BLOB, PAGE = 500, 1024 * 1024, 100
lock = threading.Lock()
users = {}    # name -> account
tokens = {}   # token -> {id, user, name, scope}
next_ids = {"user": 1, "token": 1}
signin_limit = 10


class Fail(Exception):
    def __init__(self, status, code, message="", retry=None):
        super().__init__(message or code)
        self.status, self.code, self.retry = status, code, retry


def digest(secret, salt):
    return hashlib.sha256((salt + ":" + secret).encode()).hexdigest()


def make_account(name, password):
    uid = next_ids["user"]; next_ids["user"] += 1
    salt = secrets.token_hex(8)
    users[name] = {"id": uid, "name": name, "state": "reset", "reset_salt": salt, "reset_hash": digest(password, salt),
                   "kdf_iter": 600000, "kdf_salt": secrets.token_urlsafe(16), "proof_hash": None, "wrapped": None,
                   "epoch": 0, "seq": 0, "items": {}, "signins": []}


def vault_info(a):
    return {"user_id": a["id"], "kdf_alg": "pbkdf2-sha256", "kdf_iter": a["kdf_iter"], "kdf_salt": a["kdf_salt"],
            "wrapped_vault_key": a["wrapped"], "vault_epoch": a["epoch"], "reset_pending": a["state"] == "reset"}


def proof_ok(a, proof):
    return a["proof_hash"] is not None and isinstance(proof, str) and hmac.compare_digest(a["proof_hash"], digest(proof, a["kdf_salt"]))


def set_keys(a, body):
    if body.get("kdf_alg") != "pbkdf2-sha256" or not isinstance(body.get("kdf_iter"), int) or body["kdf_iter"] < 100000:
        raise Fail(400, "weak_kdf")
    for field in ("kdf_salt", "auth_proof", "wrapped_vault_key"):
        if not isinstance(body.get(field), str):
            raise Fail(400, "bad_request", field + " missing")
    a.update(kdf_iter=body["kdf_iter"], kdf_salt=body["kdf_salt"], wrapped=body["wrapped_vault_key"])
    a["proof_hash"] = digest(body["auth_proof"], a["kdf_salt"])


def issue(a, device, scope):
    tid = next_ids["token"]; next_ids["token"] += 1
    token = secrets.token_urlsafe(24)
    tokens[token] = {"id": tid, "user": a["name"], "name": device or "device", "scope": scope}
    return {"token": token}


def end_sessions(a):
    for t in [t for t, s in tokens.items() if s["user"] == a["name"]]:
        del tokens[t]


def sign_in(body):
    a = users.get(body.get("user"))
    if a is None:
        raise Fail(403, "invalid_credentials")
    now = time.time()
    a["signins"] = [t for t in a["signins"] if now - t < 60]
    if len(a["signins"]) >= signin_limit:
        raise Fail(429, "too_many_attempts", retry=int(60 - (now - a["signins"][0])) + 1)
    a["signins"].append(now)
    if "password" in body:
        if a["state"] != "reset":
            raise Fail(409, "not_reset")
        if not hmac.compare_digest(a["reset_hash"], digest(str(body["password"]), a["reset_salt"])):
            raise Fail(403, "invalid_credentials")
        return issue(a, body.get("device_name"), "reset")
    if a["state"] == "reset":
        raise Fail(409, "reset_pending")
    if not proof_ok(a, body.get("auth_proof")):
        raise Fail(403, "invalid_credentials")
    return issue(a, body.get("device_name"), "full")


def push(a, body):
    if body.get("vault_epoch") != a["epoch"]:
        raise Fail(409, "vault_epoch_mismatch")
    changes = body.get("changes")
    if not isinstance(changes, list) or len(changes) > MAX_CHANGES:
        raise Fail(400, "bad_request", "changes")
    results = []
    for c in changes:
        uuid, held = c.get("uuid"), a["items"].get(c.get("uuid"))
        if not isinstance(uuid, str) or (not c.get("deleted") and not isinstance(c.get("blob"), str)):
            raise Fail(400, "bad_request", "change")
        if len(c.get("blob") or "") > MAX_BLOB:
            raise Fail(413, "item_too_large")
        if c.get("base_revision") != (held["revision"] if held else 0):
            server = {"revision": held["revision"], "blob": held["blob"]} if held else None
            if held and held["deleted"]:
                server["deleted"] = True
            results.append({"uuid": uuid, "status": "conflict", **({"server": server} if server else {})})
            continue
        a["seq"] += 1
        row = {"revision": (held["revision"] if held else 0) + 1, "blob": held["blob"] if c.get("deleted") and held else c.get("blob"),
               "deleted": bool(c.get("deleted")), "seq": a["seq"]}
        a["items"][uuid] = row
        results.append({"uuid": uuid, "status": "ok", "revision": row["revision"]})
    return {"vault_epoch": a["epoch"], "results": results}


def feed(a, query):
    since = int(query.get("since", ["0"])[0])
    rows = sorted(((r["seq"], u, r) for u, r in a["items"].items() if r["seq"] > since))
    page = rows[:PAGE]
    items = [dict({"uuid": u, "revision": r["revision"], "blob": r["blob"]}, **({"deleted": True} if r["deleted"] else {})) for _, u, r in page]
    return {"vault_epoch": a["epoch"], "items": items, "next_since": page[-1][0] if page else since, "has_more": len(rows) > PAGE}


def route(method, path, query, body, session):
    if (method, path) == ("POST", "/prelogin"):
        a = users.get(body.get("user"))
        if a is None:
            raise Fail(403, "invalid_credentials")
        return {"state": "v1" if a["state"] == "active" else a["state"], "kdf_alg": "pbkdf2-sha256", "kdf_iter": a["kdf_iter"], "kdf_salt": a["kdf_salt"]}
    if (method, path) == ("POST", "/tokens"):
        return sign_in(body)
    if session is None:
        raise Fail(401, "unauthorized", "sign in again")
    a, scope = users[session["user"]], session["scope"]
    if method == "GET" and path == "/tokens":
        return {"devices": [{"token_id": s["id"], "name": s["name"], "scope": s["scope"], "current": s is session}
                            for s in tokens.values() if s["user"] == a["name"]]}
    if method == "DELETE" and path.startswith("/tokens/"):
        which = session["id"] if path == "/tokens/current" else int(path[len("/tokens/"):])
        for t in [t for t, s in tokens.items() if s["user"] == a["name"] and s["id"] == which]:
            del tokens[t]
        return {}
    if path.startswith("/reset"):
        if scope != "reset" or a["state"] != "reset":
            raise Fail(409, "not_reset")
        if (method, path) == ("GET", "/reset"):
            return {"kdf_alg": "pbkdf2-sha256", "kdf_iter": a["kdf_iter"], "kdf_salt": a["kdf_salt"], "user_id": a["id"]}
        if (method, path) == ("POST", "/reset/unlock"):
            if not proof_ok(a, body.get("old_auth_proof")):
                raise Fail(403, "bad_auth_proof")
            return {"wrapped_vault_key": a["wrapped"]}
        if (method, path) == ("POST", "/reset/rekey"):
            if not proof_ok(a, body.get("old_auth_proof")):
                raise Fail(403, "bad_auth_proof")
        elif (method, path) == ("POST", "/reset/new-vault"):
            a["epoch"] += 1
            a["items"] = {}
        else:
            raise Fail(404, "not_found")
        set_keys(a, body)
        a["state"] = "active"
        end_sessions(a)
        return issue(a, session["name"], "full")
    if scope != "full":
        raise Fail(409, "reset_pending")
    if (method, path) == ("GET", "/vault"):
        return vault_info(a)
    if (method, path) == ("GET", "/items"):
        return feed(a, query)
    if (method, path) == ("POST", "/items"):
        return push(a, body)
    if (method, path) == ("POST", "/account/password"):
        if not proof_ok(a, body.get("current_auth_proof")):
            raise Fail(403, "bad_auth_proof")
        set_keys(a, body)
        for t in [t for t, s in tokens.items() if s["user"] == a["name"] and s is not session]:
            del tokens[t]
        return vault_info(a)
    raise Fail(404, "not_found")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_one(self):
        url = urlsplit(self.path)
        prefix = "/api/v1"
        path = url.path[len(prefix):] if url.path.startswith(prefix) else url.path
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
            if not isinstance(body, dict):
                raise Fail(400, "bad_request", "not an object")
            auth = self.headers.get("Authorization") or ""
            with lock:
                session = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
                status, reply, headers = 200, route(self.command, path, parse_qs(url.query), body, session), {}
        except Fail as f:
            status, reply = f.status, {"error": f.code, "message": str(f)}
            headers = {"Retry-After": str(f.retry)} if f.retry else {}
        except (ValueError, KeyError) as e:
            status, reply, headers = 400, {"error": "bad_request", "message": str(e)}, {}
        data = json.dumps(reply).encode()
        self.send_response(status)
        for k, v in dict(headers, **{"Content-Type": "application/json", "Content-Length": str(len(data))}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_DELETE = handle_one

    def log_message(self, *args):
        pass


def main(argv):
    global signin_limit
    port, i = int(argv[0]), 1
    while i < len(argv):
        if argv[i] == "--account":
            name, _, password = argv[i + 1].partition(":")
            make_account(name, password)
        elif argv[i] == "--signin-limit":
            signin_limit = int(argv[i + 1])
        i += 2
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("listening on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(sys.argv[1:])
