#!/usr/bin/env python3
"""Stands in for a KKM 2.0/3.0 card terminal, the peer of the KKM20 driver.

Either a TCP server the device manager connects to (--listen PORT, on 127.0.0.1) or a terminal
that dials in to the manager's server.json TcpSocketPort (--dial HOST:PORT) and keeps that
connection until it is stopped. Every packet is a 2-byte big-endian length, then a type byte
(STX 02, EOT 04, ACK 06, DC4 14) and, for STX, FS (1C)-separated tag=value fields in cp1251
(tag:size=value for the sized tags). The tag codes and operation symbols are the ones of
src/POSServer/POSTerminals/KKM/Tables.cs.

A session: DC4 -> ACK, then STX SessionNo + OPER=? -> ACK from the host, then the host's STX
request -> ACK and, except for the journal print, an STX result with the same SessionNo and
RCODE. Answers are computed from the requests: the amount asked for is paid, each payment gets
a new invoice number and rrn, refunds and voids find the payment they cancel, totals count what
was seen since the last settlement. --decline AMOUNT[:RCODE] answers a purchase of that amount
(minor units) with RCODE (default 51).
"""
import argparse
import datetime
import socket
import struct
import sys
import threading

STX, EOT, ACK, DC4, FS = 0x02, 0x04, 0x06, 0x14, 0x1C

# Tag codes (TAG in Tables.cs).
SESSION, OPER, KKM_VER, KKM_INFO = "01", "03", "04", "05"
AMOUNT, MERCHANT, INVOICE, RRN, RCODE, AUTH, PAN, EXP = "06", "07", "08", "09", "11", "12", "13", "14"
CURRENCY, TID, DATETIME, ISSUER, SERIAL, TERM_NAME = "15", "16", "17", "18", "20", "22"
USED_CARD, SIG_CHECK, TOTALS, RECEIPT = "24", "25", "26", "29"
SIZED = {"27", "28", "29"}

# Operation symbols (OperationType in Tables.cs).
PURCHASE, REFUND, VOID, INFO, BATCH_TOTALS, SETTLEMENT, CANCEL_LAST, JOURNAL = "1", "2", "3", "4", "5", "6", "7", "8"

TERMINAL_ID = "KKM00017"
DEFAULT_MERCHANT = "S1A00001"


class Terminal:
    """State of the terminal: payments of the open batch, counters."""

    def __init__(self, declines):
        self.lock = threading.Lock()
        self.declines = declines
        self.session = 0
        self.invoice = 0
        self.rrn = 400000000000
        self.payments = []
        self.debit = [0, 0]
        self.credit = [0, 0]

    def next_session(self):
        with self.lock:
            self.session += 1
            return str(self.session)

    def answer(self, tags):
        """The result tags for a request, or None when the operation ends at the ACK."""
        with self.lock:
            op = tags.get(OPER)
            merchant = tags.get(MERCHANT) or DEFAULT_MERCHANT
            if op == INFO:
                return {RCODE: "00", SERIAL: "KKM-SN-0017", TERM_NAME: "KKM stand-in", TID: TERMINAL_ID, MERCHANT: merchant}
            if op == PURCHASE:
                amount = int(tags.get(AMOUNT, "0"))
                if amount in self.declines:
                    return {RCODE: self.declines[amount], AMOUNT: str(amount), MERCHANT: merchant, TID: TERMINAL_ID}
                payment = self.pay(amount, merchant)
                self.debit[0] += 1
                self.debit[1] += amount
                return self.reply(payment, "PURCHASE")
            if op in (REFUND, VOID):
                key, value = (RRN, tags.get(RRN)) if op == REFUND else (INVOICE, tags.get(INVOICE))
                original = next((p for p in self.payments if p[key] == value and not p["cancelled"]), None)
                if original is None:
                    return {RCODE: "78", MERCHANT: merchant, TID: TERMINAL_ID}
                amount = int(tags.get(AMOUNT) or original[AMOUNT]) if op == REFUND else original[AMOUNT]
                original["cancelled"] = True
                self.credit[0] += 1
                self.credit[1] += amount
                return self.reply(self.pay(amount, merchant, cancel=True), "REFUND" if op == REFUND else "VOID")
            if op in (BATCH_TOTALS, SETTLEMENT):
                totals = "D/%d/%d/C/%d/%d" % (self.debit[0], self.debit[1], self.credit[0], self.credit[1])
                if op == SETTLEMENT:
                    self.debit, self.credit, self.payments = [0, 0], [0, 0], []
                return {RCODE: "00", TOTALS: totals, MERCHANT: merchant, TID: TERMINAL_ID}
            if op == JOURNAL:
                for p in self.payments:
                    print("journal: invoice %s rrn %s amount %d" % (p[INVOICE], p[RRN], p[AMOUNT]), flush=True)
                return None
            if op == CANCEL_LAST:
                return None
            return {RCODE: "12", TID: TERMINAL_ID}

    def pay(self, amount, merchant, cancel=False):
        self.invoice += 1
        self.rrn += 1
        payment = {AMOUNT: amount, MERCHANT: merchant, INVOICE: str(self.invoice), RRN: str(self.rrn),
                   AUTH: "%06d" % ((self.rrn * 7919 + amount) % 1000000), "cancelled": cancel}
        if not cancel:
            self.payments.append(payment)
        return payment

    def reply(self, payment, title):
        now = datetime.datetime.now()
        receipt = "%s\nTID %s\nINVOICE %s RRN %s\nAMOUNT %d.%02d UAH" % (
            title, TERMINAL_ID, payment[INVOICE], payment[RRN], payment[AMOUNT] // 100, payment[AMOUNT] % 100)
        return {RCODE: "00", AMOUNT: str(payment[AMOUNT]), MERCHANT: payment[MERCHANT], INVOICE: payment[INVOICE],
                RRN: payment[RRN], AUTH: payment[AUTH], PAN: "4111XXXXXXXX1111", EXP: "2812", CURRENCY: "980",
                TID: TERMINAL_ID, DATETIME: now.strftime("%Y%m%d%H%M%S"), ISSUER: "VISA", USED_CARD: "Y",
                SIG_CHECK: "N", RECEIPT: receipt}


def read_exact(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


def read_packet(conn):
    (length,) = struct.unpack(">H", read_exact(conn, 2))
    return read_exact(conn, length)


def send_packet(conn, body):
    conn.sendall(struct.pack(">H", len(body)) + body)


def encode(type_byte, tags):
    fields = []
    for tag, value in tags.items():
        data = value.encode("cp1251")
        head = ("%s:%d=" % (tag, len(data)) if tag in SIZED else tag + "=").encode("ascii")
        fields.append(head + data)
    return bytes([type_byte]) + bytes([FS]).join(fields)


def decode(body):
    tags, data, offset = {}, body[1:], 0
    while offset < len(data):
        equal = data.find(b"=", offset)
        if equal < 0:
            break
        head = data[offset:equal].decode("ascii").split(":")
        offset = equal + 1
        if len(head) > 1:
            end = offset + int(head[1])
        else:
            end = data.find(bytes([FS]), offset)
            end = len(data) if end < 0 else end
        tags[head[0]] = data[offset:end].decode("cp1251")
        offset = end + 1
    return tags


def serve(conn, terminal, name):
    """Answers sessions on one connection until the peer closes it."""
    try:
        while True:
            body = read_packet(conn)
            if body[:1] != bytes([DC4]):
                continue
            send_packet(conn, bytes([ACK]))
            session = terminal.next_session()
            send_packet(conn, encode(STX, {SESSION: session, OPER: "?"}))
            if read_packet(conn)[:1] != bytes([ACK]):
                continue
            request = read_packet(conn)
            if request[:1] != bytes([STX]):
                continue
            tags = decode(request)
            send_packet(conn, bytes([ACK]))
            result = terminal.answer(tags)
            print("%s: session %s oper %s -> %s" % (name, session, tags.get(OPER), result and result.get(RCODE)), flush=True)
            if result is not None:
                send_packet(conn, encode(STX, dict([(SESSION, session)] + list(result.items()))))
    except (ConnectionError, OSError, struct.error):
        pass
    finally:
        conn.close()


def main():
    parser = argparse.ArgumentParser(description="KKM 2.0/3.0 terminal stand-in")
    mode = parser.add_mutually_exclusive_group(required=True)
    mode.add_argument("--listen", type=int, metavar="PORT", help="TCP server on 127.0.0.1:PORT")
    mode.add_argument("--dial", metavar="HOST:PORT", help="dial in to the manager's TcpSocketPort")
    parser.add_argument("--decline", action="append", default=[], metavar="AMOUNT[:RCODE]",
                        help="answer a purchase of AMOUNT (minor units) with RCODE (default 51)")
    args = parser.parse_args()
    declines = {}
    for item in args.decline:
        amount, _, code = item.partition(":")
        declines[int(amount)] = code or "51"
    terminal = Terminal(declines)

    if args.dial:
        host, _, port = args.dial.rpartition(":")
        conn = socket.create_connection((host, int(port)))
        print("ready: dialled in to %s" % args.dial, flush=True)
        serve(conn, terminal, "dial")
        print("connection closed", flush=True)
        return

    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", args.listen))
    server.listen(5)
    print("ready: listening on 127.0.0.1:%d" % args.listen, flush=True)
    while True:
        conn, peer = server.accept()
        threading.Thread(target=serve, args=(conn, terminal, "%s:%d" % peer), daemon=True).start()


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        sys.exit(0)
