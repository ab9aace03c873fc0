"""Stand-in for a WooCommerce shop, for AccWebSiteSynch: serves GET /wp-json/wc/v3/orders
on 127.0.0.1 from a JSON file of orders, with the query frmSynchWC sends.

python3 shop.py --port N [--key K --secret S] ORDERS.json
"""
import argparse
import json
from datetime import datetime
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

PATH = "/wp-json/wc/v3/orders"


def to_date(text):
    # "2023-03-21T10:15:00" from the orders, "2023-03-21T00:00:00.0000000" from C#'s ToString("o")
    return datetime.strptime(text[:19], "%Y-%m-%dT%H:%M:%S")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path.rstrip("/") != PATH:
            self.answer(404, {"code": "rest_no_route", "message": "No route was found matching the URL.",
                              "data": {"status": 404}})
            return
        if query.get("consumer_key") != args.key or query.get("consumer_secret") != args.secret:
            self.answer(401, {"code": "woocommerce_rest_authentication_error",
                              "message": "Consumer key or secret is invalid.", "data": {"status": 401}})
            return

        found = orders
        if "modified_after" in query:
            since = to_date(query["modified_after"])
            found = [o for o in found if to_date(o["date_modified"]) > since]
        if "after" in query:
            since = to_date(query["after"])
            found = [o for o in found if to_date(o["date_created"]) > since]
        if "before" in query:
            until = to_date(query["before"])
            found = [o for o in found if to_date(o["date_created"]) < until]
        # orderby=id is the only order the program asks for; WooCommerce's default order is desc
        found = sorted(found, key=lambda o: o["id"], reverse=query.get("order", "desc") == "desc")

        per_page = int(query.get("per_page", "10"))
        page = int(query.get("page", "1"))
        self.answer(200, found[(page - 1) * per_page:page * per_page])


parser = argparse.ArgumentParser(description="Stand-in for a WooCommerce shop's orders API")
parser.add_argument("--port", type=int, default=8088)
parser.add_argument("--key", default="ck_test")
parser.add_argument("--secret", default="cs_test")
parser.add_argument("orders")
args = parser.parse_args()

with open(args.orders, encoding="utf-8") as f:
    orders = json.load(f)

print("shop on http://127.0.0.1:%d%s" % (args.port, PATH), flush=True)
HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
