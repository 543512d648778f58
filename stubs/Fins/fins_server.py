#!/usr/bin/env python3
"""Stand-in for an Omron PLC's FINS/TCP port (a device), for FinsTcpCommunicationClient.

It answers the FINS/TCP node-address handshake (command 0, reply 1), and FINS frames (command 2) with
memory-area read 0x0101 and write 0x0102 on the word areas DM (0x82), CIO (0xB0), WR (0xB1), HR (0xB2)
and AR (0xB3), 32768 words each, kept in a dictionary. An unknown area answers end code 0x1101, an
address past the area 0x1103, any other command 0x0401.

Start: /usr/bin/python3 stubs/Fins/fins_server.py --port 9600   (prints "ready <port>" when listening)
"""
import argparse
import socketserver
import struct
import threading

AREAS = (0x82, 0xB0, 0xB1, 0xB2, 0xB3)
WORDS = 32768
SERVER_NODE = 1
memory = {}
lock = threading.Lock()
nodes = [SERVER_NODE]


def receive(sock, count):
    data = b""
    while len(data) < count:
        part = sock.recv(count - len(data))
        if not part:
            return None
        data += part
    return data


def send(sock, command, payload, error=0):
    sock.sendall(b"FINS" + struct.pack(">III", 8 + len(payload), command, error) + payload)


def execute(frame):
    """Runs one FINS command frame and returns the response frame."""
    header = bytes([0xC0, 0, 2, frame[6], frame[7], frame[8], frame[3], frame[4], frame[5], frame[9]])
    command = frame[10:12]
    area, word, _bit, count = struct.unpack(">BHBH", frame[12:18])
    end, data = 0, b""
    if command not in (b"\x01\x01", b"\x01\x02"):
        end = 0x0401
    elif area not in AREAS:
        end = 0x1101
    elif word + count > WORDS:
        end = 0x1103
    elif command == b"\x01\x01":
        with lock:
            data = b"".join(struct.pack(">H", memory.get((area, word + i), 0)) for i in range(count))
    else:
        values = struct.unpack(">%dH" % count, frame[18:18 + 2 * count])
        with lock:
            for i, value in enumerate(values):
                memory[(area, word + i)] = value
    return header + command + struct.pack(">H", end) + data


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            head = receive(self.request, 16)
            if head is None or head[:4] != b"FINS":
                return
            length, command = struct.unpack(">II", head[4:12])
            payload = receive(self.request, length - 8)
            if payload is None:
                return
            if command == 0:
                with lock:
                    nodes[0] = nodes[0] % 250 + 1
                    client = payload[3] or nodes[0]
                send(self.request, 1, struct.pack(">II", client, SERVER_NODE))
            elif command == 2:
                send(self.request, 2, execute(payload))
            else:
                send(self.request, command, b"", error=3)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=9600)
    args = parser.parse_args()
    with Server((args.host, args.port), Handler) as server:
        print("ready", server.server_address[1], flush=True)
        server.serve_forever()
