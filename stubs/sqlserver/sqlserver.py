# A plain stand-in for the accounting database on SQL Server, for running and
# testing this program (AccWebSiteSynch) only. It speaks enough TDS 7.4 for
# Mono's SqlClient and keeps the data in an in-memory SQLite database that is
# built at start from schema.sql next to this file.
# Usage: python3 stubs/sqlserver/sqlserver.py --port 1433
import argparse
import datetime
import decimal
import os
import re
import socket
import sqlite3
import struct
import threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
EPOCH = datetime.datetime(1900, 1, 1)
ISO = re.compile(r'\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$')
DATE = re.compile(r'(\d{4})[-/](\d{1,2})[-/](\d{1,2})'
                  r'(?:[ T](\d{1,2}):(\d\d)(?::(\d\d)(?:\.(\d{1,7}))?)?)?$')
TOKEN = re.compile(r"\s+|--[^\n]*|/\*.*?\*/|(N?'(?:[^']|'')*'|\[[^\]]*\]|@@?\w+"
                   r"|\d+(?:\.\d+)?|\w+|[<>!]=|<>|\S)", re.S | re.I)
KEYWORDS = {'select', 'set', 'declare', 'if', 'else', 'begin', 'end', 'update',
            'delete', 'insert', 'exec', 'execute', ';'}
LOCK = threading.Lock()
DB = None
TABLES = {}  # lower-case table name -> [(column name, type)]


class SqlError(Exception):
    pass


# Types are tuples: ('int',), ('bigint',), ('bit',), ('datetime',),
# ('decimal', precision, scale), ('nvarchar', length or -1 for max),
# ('varbinary', length).

def parse_type(text):
    m = re.match(r'(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?', text)
    base, a, b = m.group(1).lower(), m.group(2), m.group(3)
    if base in ('int', 'bigint', 'bit', 'datetime'):
        return (base,)
    if base in ('decimal', 'numeric'):
        return ('decimal', int(a or 18), int(b or 0))
    if base in ('char', 'nchar', 'varchar', 'nvarchar'):
        return ('nvarchar', -1 if (a or '').lower() == 'max' else int(a or 1))
    raise SqlError('Unknown type %s.' % text)


def iso(value):
    """Datetime as fixed-width text 'YYYY-MM-DD HH:MM:SS.fff'."""
    if not isinstance(value, datetime.datetime):
        m = DATE.match(str(value).strip())
        if not m:
            raise SqlError('Conversion failed when converting date and/or '
                           'time from character string.')
        y, mo, d, h, mi, s, f = m.groups()
        value = datetime.datetime(int(y), int(mo), int(d), int(h or 0), int(mi or 0),
                                  int(s or 0), int((f or '0').ljust(6, '0')[:6]))
    return '%04d-%02d-%02d %02d:%02d:%02d.%03d' % (
        value.year, value.month, value.day, value.hour, value.minute,
        value.second, value.microsecond // 1000)


def convert(value, typ):
    """A value as stored for a column or variable of the given type."""
    if value is None:
        return None
    kind = typ[0]
    if kind == 'datetime':
        return iso(value)
    if kind in ('int', 'bigint', 'bit'):
        if not isinstance(value, int):
            value = int(decimal.Decimal(str(value).strip()))
        return int(bool(value)) if kind == 'bit' else value
    if kind == 'decimal':
        return str(decimal.Decimal(str(value)).quantize(decimal.Decimal(1).scaleb(-typ[2])))
    return value if kind == 'varbinary' else str(value)


def guess(values):
    """The result type of a computed column, from its values."""
    values = [v for v in values if v is not None]
    if values and all(isinstance(v, int) for v in values):
        return ('int',) if all(-2 ** 31 <= v < 2 ** 31 for v in values) else ('bigint',)
    if values and all(isinstance(v, str) and ISO.match(v) for v in values):
        return ('datetime',)
    return ('nvarchar', -1 if any(len(str(v)) > 4000 for v in values) else 4000)


# Routines of the accounting database

def persian_leap(year):
    return (25 * year + 11) % 33 < 8


def to_gregorian(text):
    """Persian 'yyyy/MM/dd' to the Gregorian datetime; 1400/01/01 is 2021-03-21."""
    if text is None:
        return None
    y, m, d = (int(p) for p in str(text).strip().split('/'))
    day = datetime.date(2021, 3, 21).toordinal()
    for year in range(1400, y):
        day += 366 if persian_leap(year) else 365
    for year in range(y, 1400):
        day -= 366 if persian_leap(year) else 365
    day += (m - 1) * 31 if m <= 7 else 186 + (m - 7) * 30
    return iso(datetime.datetime.fromordinal(day + d - 1))


def system_record(name):
    row = DB.execute('select xValue from _registry where xRegister_Name = ?', (name,)).fetchone()
    return row and row[0]


def tot_factor(batch, args):
    """wFactorTotFactor: turn the staged orders into invoices."""
    for sql in ('delete from wFactor where id in (select id from wFactorTMP)',
                'delete from wFactorDetails where xFactorId in (select id from wFactorTMP)',
                'insert into wFactor select * from wFactorTMP',
                'insert into wFactorDetails select * from wFactorDetailsTMP'):
        DB.execute(sql)


def table_collations(batch, args):
    """sp_tablecollations_100 as SqlBulkCopy asks it: no collations."""
    name = str(args[0]).replace('[', '').replace(']', '').split('.')[-1]
    columns = TABLES.get(name.lower())
    if columns is None:
        raise SqlError("Invalid object name '%s'." % name)
    batch.results.append(([('colid', ('int',)), ('name', ('nvarchar', 128)),
                           ('tds_collation_100', ('varbinary', 5)),
                           ('collation_100', ('nvarchar', 128))],
                          [(k + 1, c, None, None) for k, (c, _) in enumerate(columns)]))


PROCEDURES = {'wfactortotfactor': tot_factor, 'sp_tablecollations_100': table_collations}


# T-SQL batches

def tokenize(text):
    out = []
    for m in TOKEN.finditer(text):
        t = m.group(1)
        if t is None:
            continue
        if t[0] in 'Nn' and t[1:2] == "'":
            t = t[1:]
        elif t[0] == '@':
            t = t.lower()
        elif t.lower() == 'isnull':
            t = 'ifnull'
        elif t == '.' and out and out[-1].strip('[]').lower() == 'dbo':
            out.pop()
            continue
        out.append(t)
    return out


def levels(toks):
    """(index, lower-case word) of the tokens outside parentheses and case ... end."""
    depth = case = 0
    for i, t in enumerate(toks):
        w = t.lower()
        if w == '(':
            depth += 1
        elif w == ')':
            depth -= 1
        elif w == 'case':
            case += 1
        elif w == 'end' and case:
            case -= 1
        elif depth == 0 and case == 0:
            yield i, w


def split(toks):
    """Select list items and the rest from 'from' on."""
    end = next((k for k, w in levels(toks) if w == 'from'), len(toks))
    bounds = [-1] + [k for k, w in levels(toks[:end]) if w == ','] + [end]
    return [toks[a + 1:b] for a, b in zip(bounds, bounds[1:])], toks[end:]


class Batch:
    def __init__(self, variables=()):
        self.vars = {'@@trancount': [('int',), 0]}  # lower-case name -> [type, value]
        self.vars.update(variables)
        self.results = []  # [(columns [(name, type)], rows)]
        self.count = 0
        self.fmtonly = False
        self.bulk = None  # table named by 'insert bulk'

    def run(self, text):
        self.toks = tokenize(text)
        i = 0
        while i < len(self.toks):
            node, i = self.parse(i)
            self.execute(node)

    def low(self, i):
        return self.toks[i].lower() if i < len(self.toks) else ''

    def scan(self, i):
        """Index of the next statement keyword at top level from token i."""
        return next((i + k for k, w in levels(self.toks[i:]) if w in KEYWORDS), len(self.toks))

    def parse(self, i):
        w = self.low(i)
        if w == ';':
            return ('block', []), i + 1
        if w == 'begin':
            body, i = [], i + 1
            while self.low(i) not in ('end', ''):
                node, i = self.parse(i)
                body.append(node)
            return ('block', body), i + 1
        if w == 'if':
            j = self.scan(i + 1)
            then, k = self.parse(j)
            other = None
            if self.low(k) == 'else':
                other, k = self.parse(k + 1)
            return ('if', self.toks[i + 1:j], then, other), k
        if w == 'update':
            j = i + 1
            while self.low(j) not in ('set', ''):
                j += 1
            j = self.scan(j + 1)
        elif w in KEYWORDS and w not in ('else', 'end'):
            j = self.scan(i + 1)
        else:
            raise SqlError("Incorrect syntax near '%s'." % (self.toks[i] if w else 'end of batch'))
        return (w, self.toks[i:j]), j

    def execute(self, node):
        kind = node[0]
        if kind == 'block':
            for n in node[1]:
                self.execute(n)
        elif kind == 'if':
            if self.value(node[1]):
                self.execute(node[2])
            elif node[3]:
                self.execute(node[3])
        elif kind == 'declare':
            self.declare(node[1])
        elif kind == 'set':
            self.set(node[1])
        elif kind == 'select':
            self.select(node[1])
        elif kind in ('exec', 'execute'):
            self.call(node[1])
        elif kind == 'insert' and len(node[1]) > 2 and node[1][1].lower() == 'bulk':
            self.bulk, self.count = node[1][2].strip('[]'), 0
        else:
            self.count = self.query(node[1]).rowcount

    def query(self, toks):
        """Run tokens on SQLite, variables bound by name."""
        text = ' '.join(':v' + t.replace('@', '_') if t[0] == '@' else t for t in toks)
        params = {'v' + k.replace('@', '_'): v[1] for k, v in self.vars.items()}
        return DB.execute(text, params)

    def value(self, toks):
        if not toks:
            raise SqlError('Incorrect syntax: missing expression.')
        return self.query(['select'] + toks).fetchone()[0]

    def assign(self, name, value):
        if name not in self.vars:
            raise SqlError('Must declare the scalar variable "%s".' % name)
        self.vars[name][1] = convert(value, self.vars[name][0])

    def declare(self, toks):
        i = 1
        while i < len(toks):
            j = i + 2
            if j < len(toks) and toks[j] == '(':
                j = toks.index(')', j) + 1
            self.vars[toks[i]] = [parse_type(' '.join(toks[i + 1:j])), None]
            i = j + 1

    def set(self, toks):
        if toks[1][0] == '@':
            if toks[2:3] != ['=']:
                raise SqlError("Incorrect syntax near '%s'." % toks[1])
            self.assign(toks[1], self.value(toks[3:]))
        elif toks[1].lower() == 'fmtonly':
            self.fmtonly = toks[2].lower() == 'on'

    def select(self, toks):
        items, rest = split(toks[1:])
        if items[0][0][0] == '@' and items[0][1:2] == ['=']:
            exprs = []
            for it in items:
                exprs += [','] + it[2:]
            rows = self.query(['select'] + exprs[1:] + rest).fetchall()
            if rows:
                for it, v in zip(items, rows[-1]):
                    self.assign(it[0], v)
            return
        cur = self.query(toks)
        rows = cur.fetchall()
        if self.fmtonly:
            rows = []
        table = TABLES.get(rest[1].strip('[]').lower(), []) if len(rest) > 1 else []
        declared = dict((c.lower(), t) for c, t in table)
        types = []
        for it in items:
            if it == ['*']:
                types += [t for _, t in table]
                continue
            # A variable or a straight column, aliased or not, keeps its declared type.
            if len(it) > 2 and it[-2].lower() == 'as':
                it = it[:-2]
            elif len(it) == 2:
                it = it[:1]
            name = it[0].lower() if len(it) == 1 else ''
            types.append(self.vars[name][0] if name in self.vars else declared.get(name.strip('[]')))
        columns = []
        for k, (d, t) in enumerate(zip(cur.description, types)):
            columns.append(('' if d[0][0] == ':' else d[0], t or guess([r[k] for r in rows])))
        self.results.append((columns, rows))

    def call(self, toks):
        i = 1
        while toks[i] == '.':
            i += 1
        procedure = PROCEDURES.get(toks[i].strip('[]').lower())
        if procedure is None:
            raise SqlError("Could not find stored procedure '%s'." % toks[i])
        items, _ = split(toks[i + 1:])
        args = [it[2:] if it[1:2] == ['='] else it for it in items if it]
        procedure(self, [self.value(a) for a in args])


# TDS messages

class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        b = self.data[self.pos:self.pos + n]
        if len(b) < n:
            raise SqlError('Truncated message.')
        self.pos += n
        return bytes(b)

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def bvarchar(self):
        return self.take(2 * self.unpack('B')).decode('utf-16-le')

    def type_info(self):
        t = self.unpack('B')
        if t in (0x6A, 0x6C):
            _, precision, scale = self.take(3)
            return ('decimal', precision, scale)
        if t == 0xE7:
            size = self.unpack('H')
            self.take(5)
            return ('nvarchar', -1 if size == 0xFFFF else size // 2)
        size = self.unpack('B')
        if t == 0x26:
            return ('int',) if size <= 4 else ('bigint',)
        if t in (0x68, 0x6F):
            return ('bit',) if t == 0x68 else ('datetime',)
        raise SqlError('Unsupported TDS type 0x%02X.' % t)

    def value(self, typ):
        if typ[0] == 'nvarchar':
            if typ[1] >= 0:
                n = self.unpack('H')
                return None if n == 0xFFFF else self.take(n).decode('utf-16-le')
            if self.unpack('Q') == 2 ** 64 - 1:
                return None
            parts = []
            n = self.unpack('I')
            while n:
                parts.append(self.take(n))
                n = self.unpack('I')
            return b''.join(parts).decode('utf-16-le')
        n = self.unpack('B')
        if n == 0:
            return None
        data = self.take(n)
        if typ[0] == 'datetime':
            days, ticks = struct.unpack('<iI', data)
            return iso(EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3)))
        if typ[0] == 'decimal':
            number = int.from_bytes(data[1:], 'little') * (1 if data[0] else -1)
            return decimal.Decimal(number).scaleb(-typ[2])
        return int.from_bytes(data, 'little', signed=True)


def bvarchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status, count):
    return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def type_info(typ):
    kind = typ[0]
    if kind in ('int', 'bigint'):
        return bytes([0x26, 4 if kind == 'int' else 8])
    if kind == 'bit':
        return b'\x68\x01'
    if kind == 'datetime':
        return b'\x6f\x08'
    if kind == 'decimal':
        return bytes([0x6A, 17, typ[1], typ[2]])
    if kind == 'varbinary':
        return b'\xa5' + struct.pack('<H', typ[1])
    return b'\xe7' + struct.pack('<H', 0xFFFF if typ[1] < 0 else 2 * typ[1]) + COLLATION


def cell(value, typ):
    kind, value = typ[0], convert(value, typ)
    if kind == 'nvarchar' and typ[1] >= 0 or kind == 'varbinary':
        if value is None:
            return b'\xff\xff'
        data = value.encode('utf-16-le') if kind == 'nvarchar' else value
        return struct.pack('<H', len(data)) + data
    if kind == 'nvarchar':
        if value is None:
            return b'\xff' * 8
        data = value.encode('utf-16-le')
        chunk = struct.pack('<I', len(data)) + data if data else b''
        return struct.pack('<Q', len(data)) + chunk + b'\0\0\0\0'
    if value is None:
        return b'\x00'
    if kind == 'int':
        data = struct.pack('<i', value)
    elif kind == 'bigint':
        data = struct.pack('<q', value)
    elif kind == 'bit':
        data = bytes([value])
    elif kind == 'datetime':
        d = datetime.datetime.strptime(value, '%Y-%m-%d %H:%M:%S.%f')
        seconds = d.hour * 3600 + d.minute * 60 + d.second
        ticks = seconds * 300 + round(d.microsecond / 1000 * 0.3)
        data = struct.pack('<iI', (d - EPOCH).days, ticks)
    else:
        number = int(decimal.Decimal(value).scaleb(typ[2]))
        data = bytes([number >= 0]) + abs(number).to_bytes(16, 'little')
    return bytes([len(data)]) + data


def reply(results, count, error=None):
    out = []
    for k, (columns, rows) in enumerate(results):
        out.append(b'\x81' + struct.pack('<H', len(columns)))
        for name, typ in columns:
            out.append(struct.pack('<IH', 0, 1) + type_info(typ) + bvarchar(name))
        for row in rows:
            out.append(b'\xd1' + b''.join(cell(v, t) for v, (_, t) in zip(row, columns)))
        more = k < len(results) - 1 or error is not None
        out.append(done(0x10 | more, len(rows)))
    if error is not None:
        text = error.encode('utf-16-le')
        body = (struct.pack('<iBBH', 50000, 1, 16, len(error)) + text + bvarchar('stub')
                + bvarchar('') + struct.pack('<i', 1))
        out.append(b'\xaa' + struct.pack('<H', len(body)) + body + done(0x02, 0))
    elif not results:
        out.append(done(0x10, count))
    return b''.join(out)


def rpc(data):
    """sp_executesql: the statement and its parameters."""
    r = Reader(data)
    if r.unpack('H') != 0xFFFF or r.unpack('H') != 10:
        raise SqlError('Only sp_executesql is supported.')
    r.unpack('H')
    params = []
    while r.pos < len(data):
        name = r.bvarchar().lower()
        r.unpack('B')
        typ = r.type_info()
        params.append((name, typ, r.value(typ)))
    return params[0][2], {name: [typ, value] for name, typ, value in params[2:]}


def bulk_load(table, data):
    """Insert the rows of a BULK LOAD message into the table of 'insert bulk'."""
    declared = dict((c.lower(), t) for c, t in TABLES.get((table or '').lower(), []))
    if not declared:
        raise SqlError('No insert bulk statement before the bulk load.')
    r = Reader(data)
    if r.unpack('B') != 0x81:
        raise SqlError('Bulk load without COLMETADATA.')
    columns = []
    for _ in range(r.unpack('H')):
        r.take(6)
        typ = r.type_info()
        columns.append((r.bvarchar(), typ))
    rows = []
    while r.unpack('B') == 0xD1:
        rows.append([convert(r.value(t), declared[c.lower()]) for c, t in columns])
    names = ', '.join('[%s]' % c for c, _ in columns)
    DB.executemany('insert into %s (%s) values (%s)' % (table, names, ', '.join('?' * len(columns))), rows)
    return len(rows)


def execute(kind, data, bulk_table):
    """Reply to a batch (0x01), RPC (0x03) or bulk load (0x07) and the pending bulk table."""
    batch = Batch()
    try:
        if kind in (0x01, 0x03):
            data = data[struct.unpack_from('<I', data)[0]:]
        if kind == 0x01:
            batch.run(bytes(data).decode('utf-16-le'))
        elif kind == 0x03:
            text, params = rpc(data)
            batch.vars.update(params)
            batch.run(text)
        elif kind == 0x07:
            batch.count = bulk_load(bulk_table, data)
        else:
            raise SqlError('Unsupported message type 0x%02X.' % kind)
        return reply(batch.results, batch.count), batch.bulk
    except Exception as e:
        return reply([], 0, str(e) or type(e).__name__), None


def login(data):
    offset, length = struct.unpack_from('<HH', data, 68)
    database = bytes(data[offset:offset + 2 * length]).decode('utf-16-le') or 'master'

    def env(kind, new, old):
        body = bytes([kind]) + new + old
        return b'\xe3' + struct.pack('<H', len(body)) + body
    ack = b'\x01\x74\x00\x00\x04' + bvarchar('sqlserver stand-in') + bytes([16, 0, 0, 0])
    return (env(1, bvarchar(database), bvarchar('master')) + env(7, b'\x05' + COLLATION, b'\x00')
            + b'\xad' + struct.pack('<H', len(ack)) + ack
            + env(4, bvarchar('8000'), bvarchar('4096')) + done(0, 0))


def receive(sock, n):
    data = bytearray()
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise ConnectionError('closed')
        data += chunk
    return data


def serve(sock):
    bulk_table = None
    with sock:
        try:
            while True:
                data = bytearray()
                while True:
                    kind, status, length = struct.unpack('>BBH', receive(sock, 8)[:4])
                    data += receive(sock, length - 8)
                    if status & 1:
                        break
                if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION not supported
                    out = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([16, 0, 0, 0, 0, 0, 2])
                elif kind == 0x10:
                    out = login(data)
                elif kind == 0x06:  # ATTENTION
                    out = done(0x20, 0)
                else:
                    with LOCK:
                        out, bulk_table = execute(kind, data, bulk_table)
                size = 8000 - 8
                chunks = [out[i:i + size] for i in range(0, len(out), size)]
                for k, chunk in enumerate(chunks):
                    last = k == len(chunks) - 1
                    header = struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (k + 1) % 256, 0)
                    sock.sendall(header + chunk)
        except OSError:
            pass


def main():
    global DB
    parser = argparse.ArgumentParser(description='Stand-in for the accounting database on SQL Server.')
    parser.add_argument('--port', type=int, default=1433)
    port = parser.parse_args().port
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'schema.sql'), encoding='utf-8') as f:
        schema = f.read()
    for name, body in re.findall(r'create\s+table\s+(\w+)\s*\((.*?)\)\s*;', schema, re.I | re.S):
        TABLES[name.lower()] = [(c, parse_type(t)) for c, t in re.findall(r'(\w+)\s+(\w+(?:\([^)]*\))?)', body)]
    DB = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
    DB.create_function('_ToGregorian', 1, to_gregorian)
    DB.create_function('fGetSystemRecord', 1, system_record)
    DB.executescript(re.sub(r'\b(?:n?(?:var)?char|datetime|decimal)\b(?:\s*\([^)]*\))?', 'text', schema, flags=re.I))
    server = socket.create_server(('127.0.0.1', port))
    while True:
        sock, _ = server.accept()
        threading.Thread(target=serve, args=(sock,), daemon=True).start()


if __name__ == '__main__':
    main()
