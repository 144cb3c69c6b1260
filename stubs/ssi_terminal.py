#!/usr/bin/env python3
"""Stand-in for an SSI card terminal speaking the JSON protocol over TCP (driver SSIJson).

Frames both ways: 02 66 01, 2-byte big-endian length, UTF-8 JSON, LRC (XOR of the JSON bytes).
Every request gets one reply frame. Purchase, Refund, Void, XReport and ZReport are accepted
with {"error":false}; the outcome is then read with GetStatus and GetLastResult/GetLastReport.
A purchase approves the amount asked for with a new rrn and invoice number; a refund needs the
rrn and a void the invoice number of a purchase made here; the reports count the transactions
since the last ZReport, which closes the batch. All params values are JSON strings.

    python3 stubs/ssi_terminal.py PORT [--error AMOUNT:CODE ...]

--error declines a purchase or refund of AMOUNT (minor units) with errorCode CODE (E00..E17);
with E10 (no host link) the host did approve it, so GetResultByUid finds the transaction.
"""
import argparse
import datetime
import json
import socketserver
import threading

PREFIX = b"\x02\x66\x01"
TERMINAL_ID = "SSI00001"
MERCHANT_ID = "000MERSSI1"

lock = threading.Lock()
state = {"invoice": 0, "batch": [], "journal": [], "by_uid": {}, "last_result": None,
         "last_report": None, "last_report_receipt": None}
errors = {}


def lrc(data):
    value = 0
    for b in data:
        value ^= b
    return value


def frame(message):
    data = json.dumps(message, ensure_ascii=False).encode("utf-8")
    return PREFIX + len(data).to_bytes(2, "big") + data + bytes([lrc(data)])


def money(minor):
    return "%d.%02d" % (minor // 100, minor % 100)


def fail(code, description, details=None):
    reply = {"error": True, "errorCode": code, "errorDescription": description}
    if details:
        reply["params"] = {"errorDetails": details}
    return reply


def transaction(kind, amount, merchant, extra=None):
    now = datetime.datetime.now()
    state["invoice"] += 1
    trx = {"originalTrnName": kind, "transAmount": money(amount), "transCurrency": "980",
           "merchantId": merchant or MERCHANT_ID, "terminalId": TERMINAL_ID,
           "invoiceNum": "%06d" % state["invoice"], "authCode": "%06d" % (400000 + state["invoice"]),
           "rrn": now.strftime("%y%m%d") + "%06d" % state["invoice"], "pan": "400000******0002",
           "cardholderName": "CARDHOLDER", "posEntryMode": "CONTACTLESS", "bankName": "Stand-in bank",
           "binName": "Visa", "date": now.strftime("%Y-%m-%d"), "time": now.strftime("%H:%M:%S")}
    trx.update(extra or {})
    trx["receipt"] = "%s %s UAH\nRRN %s INVOICE %s" % (kind.upper(), trx["transAmount"], trx["rrn"], trx["invoiceNum"])
    return trx


def minor(value):
    return int(round(float(value) * 100))


def financial(method, p):
    """Runs a financial request; returns the last-result reply it leaves."""
    uid = p.get("transactionUid")
    amount = int(p.get("transAmount") or 0)
    if method in ("Purchase", "Refund") and amount in errors:
        code = errors[amount]
        if code == "E10":
            trx = transaction(method, amount, p.get("merchantId"))
            book(trx, uid)
        return fail(code, "No connection with host" if code == "E10" else "Declined", "amount %s" % money(amount))
    if method == "Purchase":
        extra = {"discountedAmount": p["discountedAmount"]} if p.get("discountedAmount", "0") != "0" else None
        trx = transaction("Purchase", amount, p.get("merchantId"), extra)
    elif method == "Refund":
        original = next((t for t in state["journal"] if t["originalTrnName"] == "Purchase" and t["rrn"] == p.get("rrn")), None)
        if original is None:
            return fail("E09", "Original transaction not found", "rrn %s" % p.get("rrn"))
        trx = transaction("Refund", amount or minor(original["transAmount"]), p.get("merchantId") or original["merchantId"])
    elif method == "Void":
        original = next((t for t in state["batch"] if t["originalTrnName"] == "Purchase" and t["invoiceNum"].lstrip("0") == (p.get("invoiceNum") or "").lstrip("0")), None)
        if original is None or original.get("voided"):
            return fail("E09", "Original transaction not found", "invoice %s" % p.get("invoiceNum"))
        original["voided"] = True
        trx = transaction("Void", minor(original["transAmount"]), original["merchantId"])
    else:
        return fail("E01", "Method is not supported", method)
    book(trx, uid)
    return {"error": False, "params": trx}


def book(trx, uid):
    state["batch"].append(trx)
    state["journal"].append(trx)
    if uid:
        state["by_uid"][uid] = trx


def report(method, p):
    merchant = p.get("merchantId") or MERCHANT_ID
    batch = [t for t in state["batch"] if not p.get("merchantId") or t["merchantId"] == p["merchantId"]]
    sales = [t for t in batch if t["originalTrnName"] == "Purchase" and not t.get("voided")]
    refunds = [t for t in batch if t["originalTrnName"] == "Refund"]
    now = datetime.datetime.now()
    params = {"originalTrnName": method, "merchantId": merchant, "terminalId": TERMINAL_ID,
              "totalSaleCount": str(len(sales)), "totalSaleAmount": str(sum(minor(t["transAmount"]) for t in sales)),
              "totalRefundCount": str(len(refunds)), "totalRefundAmount": str(sum(minor(t["transAmount"]) for t in refunds)),
              "date": now.strftime("%Y-%m-%d"), "time": now.strftime("%H:%M:%S")}
    params["receipt"] = "%s %s\nSALES %s %s\nREFUNDS %s %s" % (
        method.upper(), TERMINAL_ID, params["totalSaleCount"], money(int(params["totalSaleAmount"])),
        params["totalRefundCount"], money(int(params["totalRefundAmount"])))
    if method == "ZReport":
        state["batch"] = [t for t in state["batch"] if t not in batch]
        state["last_report_receipt"] = {"receipt": params["receipt"], "originalTrnName": method,
                                        "merchantId": merchant, "terminalId": TERMINAL_ID}
    return {"error": False, "params": params}


def answer(request):
    method = request.get("method")
    p = request.get("params") or {}
    if method == "GetTerminalInfo":
        return {"error": False, "params": {"terminalId": TERMINAL_ID, "merchantId": MERCHANT_ID,
                                           "terminalSerialNumber": "SN" + TERMINAL_ID, "terminalModel": "Stand-in SSI",
                                           "bankName": "Stand-in bank"}}
    if method == "GetStatus":
        return {"error": False, "status": "S00"}
    if method in ("XReport", "ZReport"):
        state["last_report"] = report(method, p)
        return {"error": False}
    if method in ("Purchase", "Refund", "Void"):
        state["last_result"] = financial(method, p)
        return {"error": False}
    if method == "GetLastResult":
        return state["last_result"] or fail("E05", "No transaction")
    if method == "GetLastReport":
        return state["last_report"] or fail("E05", "No report")
    if method == "GetLastReportReceipt":
        if state["last_report_receipt"] is None:
            return fail("E05", "No report")
        return {"error": False, "params": state["last_report_receipt"]}
    if method == "GetResultByUid":
        trx = state["by_uid"].get(p.get("transactionUid"))
        return {"error": False, "params": trx} if trx else fail("E09", "Transaction not found", p.get("transactionUid"))
    return fail("E01", "Method is not supported", method)


class Handler(socketserver.BaseRequestHandler):
    def read(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def handle(self):
        while True:
            head = self.read(5)
            if head is None:
                return
            length = int.from_bytes(head[3:5], "big")
            body = self.read(length + 1)
            if body is None:
                return
            data = body[:length]
            if head[:3] != PREFIX or lrc(data) != body[length]:
                reply = fail("E02", "Checksum error")
            else:
                try:
                    request = json.loads(data.decode("utf-8"))
                    with lock:
                        reply = answer(request)
                except ValueError as ex:
                    reply = fail("E03", "JSON format error", str(ex))
            print("%s -> %s" % (data.decode("utf-8", "replace"), json.dumps(reply, ensure_ascii=False)), flush=True)
            self.request.sendall(frame(reply))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="SSI JSON terminal stand-in")
    parser.add_argument("port", type=int)
    parser.add_argument("--error", action="append", default=[], metavar="AMOUNT:CODE",
                        help="answer a purchase or refund of AMOUNT (minor units) with errorCode CODE")
    args = parser.parse_args()
    for item in args.error:
        amount, code = item.split(":")
        errors[int(amount)] = code
    server = Server(("127.0.0.1", args.port), Handler)
    print("ssi_terminal ready on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
