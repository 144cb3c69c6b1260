#!/usr/bin/env python3
# Stand-in for a bank card terminal that speaks the PrivatJSON protocol: one JSON request ending in
# a NUL byte, one JSON reply ending in a NUL byte. It listens on 127.0.0.1:<port> (TCP) and, with
# --com N, also on a pseudo-terminal linked as ./COM<N> in its working folder (the serial line).
# Answers are computed from the requests: a purchase approves the amount asked for with a new rrn,
# invoice number and approval code; Refund (by rrn) and Withdrawal/WithdrawalPartly (by invoice
# number) take back a payment it made; Audit reports the totals of the payments since the last
# Verify, Verify reports them and closes the batch, VerifyCopy repeats the last Verify.
#
#   python3 stubs/privatjson_terminal.py 2000 [--com 7] [--terminal-id S1234567]
import argparse
import datetime
import json
import os
import pty
import random
import socket
import threading
import tty
from decimal import Decimal

MERCHANTS = {"1": "Shop", "2": "Cafe", "5": "Refund"}
VERSION = "PAX S800 PrivatJSON 1.2.3"


class Terminal:
    def __init__(self, terminal_id):
        self.terminal_id = terminal_id
        self.lock = threading.Lock()
        self.invoice = 0
        self.payments = []      # every payment and refund of the open batch
        self.journal = []       # the same, never cleared
        self.last_verify = None

    @staticmethod
    def money(text):
        return Decimal(text or "0").quantize(Decimal("0.01"))

    def reply(self, method, params=None, error=False, description=""):
        answer = {"method": method, "step": 0, "error": error, "errorDescription": description}
        if params is not None:
            answer["params"] = params
        return answer

    def operation(self, method, kind, amount, merchant, original=None):
        self.invoice += 1
        now = datetime.datetime.now()
        entry = {"kind": kind, "amount": amount, "merchant": merchant or "1", "invoice": self.invoice,
                 "rrn": "%012d" % random.randrange(10 ** 11, 10 ** 12), "approval": "%06d" % random.randrange(10 ** 6),
                 "pan": "4111 11** **** 1111", "original": original, "refunded": Decimal("0.00")}
        self.payments.append(entry)
        self.journal.append(entry)
        receipt = "%s\nTERMINAL %s\nMERCHANT %s\n%s %s UAH\nRRN %s\nINVOICE %d\nAUTH %s" % (
            now.strftime("%d.%m.%Y %H:%M:%S"), self.terminal_id, entry["merchant"], kind.upper(), amount,
            entry["rrn"], entry["invoice"], entry["approval"])
        return self.reply(method, {
            "amount": str(amount), "approvalCode": entry["approval"], "cardExpiryDate": "12/30",
            "cardHolderName": "TEST CARDHOLDER", "date": now.strftime("%d.%m.%Y"), "time": now.strftime("%H:%M:%S"),
            "invoiceNumber": str(entry["invoice"]), "issuerName": "TEST BANK", "pan": entry["pan"],
            "posEntryMode": "71", "receipt": receipt, "rrn": entry["rrn"], "terminalId": self.terminal_id,
            "merchantId": entry["merchant"], "txnType": "1" if kind == "purchase" else "2",
            "bankAcquirer": "TEST BANK", "paymentSystem": "VISA", "responseCode": "00"})

    def take_back(self, method, payment, amount):
        if payment is None:
            return self.reply(method, error=True, description="Transaction not found")
        left = payment["amount"] - payment["refunded"]
        amount = left if amount == 0 else amount
        if amount > left:
            return self.reply(method, {"responseCode": "13", "amount": str(amount)}, True, "Invalid amount")
        payment["refunded"] += amount
        return self.operation(method, "refund", amount, payment["merchant"], payment["rrn"])

    def totals(self, merchant):
        chosen = [p for p in self.payments if merchant in ("", "0") or p["merchant"] == merchant]
        debit = [p["amount"] for p in chosen if p["kind"] == "purchase"]
        credit = [p["amount"] for p in chosen if p["kind"] == "refund"]
        receipt = "TERMINAL %s\nPURCHASES %d %s\nREFUNDS %d %s" % (
            self.terminal_id, len(debit), sum(debit, Decimal("0.00")), len(credit), sum(credit, Decimal("0.00")))
        return {"amount": str(sum(debit, Decimal("0.00")) - sum(credit, Decimal("0.00"))), "receipt": receipt,
                "terminalId": self.terminal_id, "merchantId": merchant or "0", "responseCode": "00"}

    def answer(self, request):
        method = request.get("method")
        params = request.get("params") or {}
        merchant = params.get("merchantId", "")
        with self.lock:
            if method == "PingDevice":
                return self.reply(method, {"code": "00", "terminalId": self.terminal_id, "version": VERSION})
            if method == "GetTerminalInfo":
                return self.reply(method, {"terminalId": self.terminal_id, "version": VERSION, "responseCode": "00"})
            if method in ("Purchase", "ServiceGeneric"):
                amount = self.money(params.get("amount"))
                if amount <= 0:
                    return self.reply(method, {"responseCode": "13", "amount": str(amount)}, True, "Invalid amount")
                return self.operation(method, "purchase", amount, merchant)
            if method == "Refund":
                payment = next((p for p in self.journal if p["kind"] == "purchase" and p["rrn"] == params.get("rrn")), None)
                return self.take_back(method, payment, self.money(params.get("amount")))
            if method in ("Withdrawal", "WithdrawalPartly"):
                payment = next((p for p in self.payments if p["kind"] == "purchase" and str(p["invoice"]) == params.get("invoiceNumber")), None)
                return self.take_back(method, payment, self.money(params.get("amount")))
            if method == "Audit":
                return self.reply(method, self.totals(merchant))
            if method == "Verify":
                self.last_verify = self.totals(merchant)
                self.payments = [p for p in self.payments if merchant not in ("", "0") and p["merchant"] != merchant]
                return self.reply(method, self.last_verify)
            if method == "VerifyCopy":
                if self.last_verify is None:
                    return self.reply(method, error=True, description="No settlement to copy")
                return self.reply(method, self.last_verify)
            if method == "PrintBatchJournal":
                lines = ["%d %s %s %s" % (p["invoice"], p["kind"].upper(), p["amount"], p["rrn"]) for p in self.payments]
                return self.reply(method, {"receipt": "\n".join(["TERMINAL " + self.terminal_id] + lines),
                                           "terminalId": self.terminal_id, "responseCode": "00"})
            if method == "ServiceMessage" and params.get("msgType") in ("getMaskList", "getMerchantList"):
                return self.reply("ServiceMessage", dict({"msgType": params["msgType"]}, **MERCHANTS))
            return self.reply("ServiceMessage", {"msgType": "MethodNotImplemented", "method": str(method)})

    def serve(self, read, write):
        """Answers each NUL-terminated request of one line until it closes; empty frames are skipped."""
        pending = b""
        while True:
            chunk = read()
            if not chunk:
                return
            pending += chunk
            while b"\0" in pending:
                frame, pending = pending.split(b"\0", 1)
                if not frame.strip():
                    continue
                try:
                    answer = self.answer(json.loads(frame.decode("utf-8")))
                except (ValueError, ArithmeticError) as error:
                    answer = self.reply("ServiceMessage", error=True, description="Bad request: %s" % error)
                print("request %s -> %s" % (frame.decode("utf-8", "replace"), answer.get("params", answer.get("errorDescription"))), flush=True)
                write(json.dumps(answer, ensure_ascii=False).encode("utf-8") + b"\0")


def serve_tcp(terminal, listener):
    while True:
        connection, _ = listener.accept()

        def run(c=connection):
            with c:
                try:
                    terminal.serve(lambda: c.recv(65536), c.sendall)
                except OSError:
                    pass
        threading.Thread(target=run, daemon=True).start()


def serve_serial(terminal, number):
    master, slave = pty.openpty()
    tty.setraw(slave)   # the slave stays open here, so the line survives the server closing it
    link = "COM%d" % number
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)

    def read():
        try:
            return os.read(master, 65536)
        except OSError:
            return b""
    threading.Thread(target=lambda: terminal.serve(read, lambda data: os.write(master, data)), daemon=True).start()
    return link


def main():
    parser = argparse.ArgumentParser(description="PrivatJSON card terminal stand-in")
    parser.add_argument("port", type=int, help="TCP port on 127.0.0.1")
    parser.add_argument("--com", type=int, help="also answer on a pty linked as ./COM<n>")
    parser.add_argument("--terminal-id", default="S%07d" % random.randrange(10 ** 7))
    args = parser.parse_args()
    terminal = Terminal(args.terminal_id)
    listener = socket.socket()
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(("127.0.0.1", args.port))
    listener.listen(8)
    serial = serve_serial(terminal, args.com) if args.com else None
    print("PrivatJSON terminal %s ready on 127.0.0.1:%d%s" % (
        args.terminal_id, args.port, " and " + serial if serial else ""), flush=True)
    try:
        serve_tcp(terminal, listener)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
