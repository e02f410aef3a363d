#!/usr/bin/env python3
"""Stand-in for the two servers that the add-in reaches: the account server (getsysdata.php)
and the eBay Trading API calls that eBayHandling makes. HTTPS on localhost; every answer is
computed from a JSON data file that is read again on each request (see README).
usage: server.py DATA.json PORT CERT.pem KEY.pem"""
import json, re, ssl, sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

KEY = "DECRYPTION_KEY_PLACEHOLDER"  # the key that eBayHandling decrypts account data with


def encrypt(text):
    # ToolsLib.Encrypt: each character plus a character of the key, in hex
    return "".join("%02X" % (ord(c) + ord(KEY[i % len(KEY) - 1])) for i, c in enumerate(text, 1))


def seconds_left(item):
    end = datetime.fromisoformat(item["end"].replace("Z", "+00:00"))
    return int((end - datetime.now(timezone.utc)).total_seconds())


def tag(name, value):
    return "<%s>%s</%s>" % (name, escape(str(value)), name)


def bids_best_first(item):
    return sorted(item.get("bids", []), key=lambda bid: -bid[1])


def item_xml(item, *parts):
    left = seconds_left(item)
    return "<Item>%s%s%s%s</Item>" % (tag("ItemID", item["id"]), tag("Title", item["title"]),
        tag("TimeLeft", "P%dDT%dH%dM%dS" % (left // 86400, left // 3600 % 24, left // 60 % 60, left % 60)),
        "".join(parts))


def trading_api(call, body, data):
    token = re.search(r"<eBayAuthToken>(.*?)</eBayAuthToken>", body)
    user = next((a["user"] for accounts in data["customers"].values() for a in accounts
                 if token and a["token"] == token.group(1)), None)
    item_id = re.search(r"<ItemID>(.*?)</ItemID>", body)
    item = next((i for i in data["items"] if item_id and i["id"] == item_id.group(1)), None)
    running = [i for i in data["items"] if seconds_left(i) > 0]
    if user is None or (call in ("GetItem", "GetHighBidders") and item is None):
        return "<Ack>Failure</Ack><Errors><ShortMessage>Invalid token or item</ShortMessage></Errors>"
    if call == "GetMyeBayBuying":
        bidding = [item_xml(i, "<SellingStatus><HighBidder>%s</HighBidder></SellingStatus>"
                            % tag("UserID", bids_best_first(i)[0][0]))
                   for i in running if any(bid[0] == user for bid in i.get("bids", []))]
        watching = [item_xml(i) for i in running if user in i.get("watchers", [])]
        return "<Ack>Success</Ack><BidList><ItemArray>%s</ItemArray></BidList><WatchList><ItemArray>%s</ItemArray></WatchList>" % (
            "".join(bidding), "".join(watching))
    if call == "GetItem":
        return "<Ack>Success</Ack><Item>%s%s%s<SellingStatus>%s%s</SellingStatus></Item>" % (
            tag("ItemID", item["id"]), tag("Title", item["title"]), tag("ListingType", item["type"]),
            tag("QuantitySold", item.get("sold", 0)), tag("BidCount", len(item.get("bids", []))))
    if call == "GetHighBidders":
        winners = bids_best_first(item)[:item.get("quantity", 1)]
        return "<Ack>Success</Ack><BidArray>%s</BidArray>" % "".join(
            "<Offer><User>%s</User></Offer>" % tag("UserID", bid[0]) for bid in winners)
    if call == "GetMyeBaySelling":
        return "<Ack>Success</Ack><ActiveList><ItemArray>%s</ItemArray></ActiveList>" % "".join(
            item_xml(i, tag("ListingType", i["type"])) for i in running if i["seller"] == user)
    return "<Ack>Failure</Ack><Errors><ShortMessage>Unsupported call</ShortMessage></Errors>"


class Handler(BaseHTTPRequestHandler):
    def data(self):
        with open(sys.argv[1], encoding="utf-8") as f:
            return json.load(f)

    def answer(self, code, xml):
        body = ('<?xml version="1.0" encoding="utf-8"?>\n' + xml).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/mceAuction/mceAuction/getsysdata.php":
            return self.answer(404, "<error/>")
        cuid = parse_qs(url.query).get("cuid", [""])[0]
        users = "".join("<user>%s%s%s%s</user>" % (tag("token", encrypt(a["token"])), tag("siteid", a["siteid"]),
                        tag("ebayname", encrypt(a["user"])), tag("displayname", a["displayname"]))
                        for a in self.data()["customers"].get(cuid, []))
        self.answer(200, "<userdata>%s</userdata>" % users)

    def do_POST(self):
        call = self.headers.get("X-EBAY-API-CALL-NAME", "")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        self.answer(200, '<%sResponse xmlns="urn:ebay:apis:eBLBaseComponents">%s</%sResponse>'
                    % (call, trading_api(call, body, self.data()), call))

    def log_message(self, format, *args):
        pass


server = HTTPServer(("localhost", int(sys.argv[2])), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[3], sys.argv[4])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
