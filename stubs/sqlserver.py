#!/usr/bin/env python3
# Stand-in for SQL Server, used to run and test TMSEmailServer on a machine that has none.
# It listens on localhost:1433, speaks just enough TDS 7.4 (no TLS) for System.Data.SqlClient,
# and runs the SQL it receives on one in-memory SQLite database. SQL files named as arguments run at start.
# Usage: python3 stubs/sqlserver.py sql/EmailQueue.sql [more.sql ...]
import socketserver, sqlite3, struct, sys, threading

db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
lock = threading.Lock()
COLLATION = b'\x09\x04\xd0\x00\x34'


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def run(sql, params):
    try:
        with lock:
            cur = db.execute(sql, params)
            rows = cur.fetchall()
    except sqlite3.Error as e:
        msg = str(e)
        return token(0xAA, struct.pack('<iBBH', 50000, 1, 16, len(msg)) + msg.encode('utf-16-le')
                     + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1)) + done(2)
    if cur.description is None:
        return done(0x10, cur.rowcount) if cur.rowcount >= 0 else done(0)
    ints = [all(type(v) in (int, type(None)) for v in col) and any(v is not None for v in col)
            for col in zip(*rows)] or [False] * len(cur.description)
    out = struct.pack('<BH', 0x81, len(ints))
    for d, isint in zip(cur.description, ints):
        out += struct.pack('<IH', 0, 1) + (b'\x26\x08' if isint else b'\xe7\x40\x1f' + COLLATION) + b_varchar(d[0])
    for row in rows:
        out += b'\xd1'
        for v, isint in zip(row, ints):
            if v is None:
                out += b'\x00' if isint else b'\xff\xff'
            elif isint:
                out += struct.pack('<Bq', 8, v)
            else:
                text = str(v).encode('utf-16-le')
                out += struct.pack('<H', len(text)) + text
    return out + done(0x10, len(rows))


def rpc(data):
    # sp_executesql by id: the statement, its declarations, then the named values
    i = struct.unpack_from('<I', data)[0] + 6
    values = []
    while i < len(data):
        n = data[i]
        name = data[i + 1:i + 1 + 2 * n].decode('utf-16-le')
        i += 2 * n + 3
        if data[i - 1] in (0x26, 0x68):  # INTN, BITN
            n = data[i + 1]
            v = int.from_bytes(data[i + 2:i + 2 + n], 'little', signed=True) if n else None
            i += 2 + n
        else:  # NVARCHAR
            n = struct.unpack_from('<H', data, i + 7)[0]
            v = None if n == 0xFFFF else data[i + 9:i + 9 + n].decode('utf-16-le')
            i += 9 + n % 0xFFFF
        values.append((name, v))
    return run(values[0][1], {name[1:]: v for name, v in values[2:]})


class Handler(socketserver.BaseRequestHandler):
    def recv(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def handle(self):
        try:
            while True:
                data = b''
                status = 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.recv(8)[:4])
                    data += self.recv(length - 8)
                if kind == 0x12:  # PRELOGIN: VERSION, and ENCRYPTION not supported
                    reply = b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff\x0f\x00\x00\x00\x00\x00\x02'
                elif kind == 0x10:  # LOGIN7: any login is taken
                    reply = (token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x0f\x00\x00\x00')
                             + token(0xE3, b'\x07\x05' + COLLATION + b'\x00') + done(0))
                elif kind == 0x01:  # SQL batch after ALL_HEADERS
                    reply = run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
                elif kind == 0x03:
                    reply = rpc(data)
                else:  # attention
                    reply = done(0x20)
                for k in range(0, len(reply), 4088):
                    part = reply[k:k + 4088]
                    last = k + 4088 >= len(reply)
                    self.request.sendall(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, k // 4088 + 1 & 255, 0) + part)
        except EOFError:
            pass


for path in sys.argv[1:]:
    db.executescript(open(path).read())
socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('localhost', 1433), Handler).serve_forever()
