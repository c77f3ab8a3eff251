# Stand-in for SQL Server: speaks over TDS just what the program sends and accepts any sign-in.
# A database is a folder under the data folder. Usage: sqlserver.py PORT DATA_FOLDER
import os, re, shutil, socket, struct, sys, threading

def u16(s): return s.encode('utf-16-le')

def av(kind, value): return struct.pack('<HH', kind, len(value)) + value

def der(tag, body): return bytes([tag, len(body)]) + body

def challenge():  # an NTLM challenge in a SPNEGO reply: accept-incomplete, NTLM mechanism
    name, info = u16('NT'), av(2, u16('NT')) + av(1, u16('SQL')) + av(0, b'')
    ntlm = (b'NTLMSSP\0' + struct.pack('<IHHII8sQHHI', 2, len(name), len(name), 56, 0xE2898235,
            os.urandom(8), 0, len(info), len(info), 56 + len(name))
            + b'\x0a\x00\x63\x45\x00\x00\x00\x0f' + name + info)
    return der(0xA1, der(0x30, der(0xA0, b'\x0a\x01\x01')
                     + der(0xA1, b'\x06\x0a\x2b\x06\x01\x04\x01\x82\x37\x02\x02\x0a')
                     + der(0xA2, der(0x04, ntlm))))

DONE = b'\xfd' + bytes(12)
LOGIN_ACK = (b'\xe3\x08\x00\x07\x05\x09\x04\xd0\x00\x34\x00'  # ENVCHANGE: SQL collation
             + b'\xad\x10\x00\x01\x74\x00\x00\x04\x03' + u16('SQL') + bytes(4) + DONE)

def parameters(p):  # the names and values of an RPC call's NVARCHAR parameters
    i, values = struct.unpack_from('<I', p)[0] + 6, {}
    while i < len(p):
        name = p[i + 1:i + 1 + 2 * p[i]].decode('utf-16-le')
        i += 1 + 2 * p[i] + 1 + 1 + 2 + 5  # name, status, type, max length, collation
        size = struct.unpack_from('<H', p, i)[0]
        values[name], i = p[i + 2:i + 2 + size].decode('utf-16-le'), i + 2 + size
    return values

def serve(conn, data):
    stream = conn.makefile('rb')
    def send(payload): conn.sendall(struct.pack('>BBHHBB', 4, 1, 8 + len(payload), 0, 1, 0) + payload)
    while True:
        payload, status = b'', 0
        while not status & 1:
            header = stream.read(8)
            if not header: return
            kind, status, size = struct.unpack('>BBH', header[:4])
            payload += stream.read(size - 8)
        if kind == 0x12:  # pre-login: version, encryption not supported, MARS off
            send(b'\x00\x00\x10\x00\x06\x01\x00\x16\x00\x01\x04\x00\x17\x00\x01\xff\x10' + bytes(5) + b'\x02\x00')
        elif kind == 0x10 and payload[25] & 0x80:  # login with Windows sign-in
            token = challenge()
            send(b'\xed' + struct.pack('<H', len(token)) + token)
        elif kind in (0x10, 0x11):  # login as sa, or the SSPI answer
            send(LOGIN_ACK)
        elif kind == 0x03:  # sp_executesql: does the database @db exist?
            exists = os.path.isdir(os.path.join(data, parameters(payload)['@db']))
            send(b'\x81\x01\x00' + bytes(6) + b'\x38\x00\xd1' + struct.pack('<i', exists) + DONE)
        elif kind == 0x01:  # SQL batch: drop database[name]
            sql = payload[struct.unpack_from('<I', payload)[0]:].decode('utf-16-le')
            for name in re.findall(r'drop database\[((?:[^\]]|\]\])*)\]', sql):
                shutil.rmtree(os.path.join(data, name.replace(']]', ']')))
            send(DONE)

server = socket.create_server(('127.0.0.1', int(sys.argv[1])))
while True:
    threading.Thread(target=serve, args=(server.accept()[0], sys.argv[2]), daemon=True).start()
