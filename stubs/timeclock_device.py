#!/usr/bin/env python3
"""Stand-in for the USB time clock (a device these machines lack), not the device itself.

usage: timeclock_device.py HOST:PORT

While it runs it is published in the folder HID_DEVICE_DIR (default /tmp/hid-devices) as the Unix
socket 04d8_fdf1.sock (vendor and product id), where stubs/winhid's CreateFile hands it the
channel of each handle it opens. It reads 61-byte reports in UsbComm's layout from every channel,
answers each with an ACK, and carries every stream to a TCP connection to the clock's web server
at HOST:PORT; each report it sends goes to every open channel, as Windows HID gives each handle its
copy. SIGUSR1 restarts its session (a RESTART report); SIGTERM or SIGINT unplugs it.
"""
import os
import select
import signal
import socket
import sys

REPORT_LEN, HEADER_LEN, MAX_PACKET_DATA = 61, 8, 50
OPEN_STREAM, CLOSE_STREAM, RESTART, DATA, ACK = 0xA5, 0x55, 0x2B, 0x1A, 0x8D


def report(msg_type, stream_id=0, data=b""):
    packet = bytearray(REPORT_LEN)
    packet[:HEADER_LEN] = bytes([0x01, 0x38, 0xED, 0xF3, msg_type, 1 if data else 0, stream_id, len(data)])
    packet[HEADER_LEN:HEADER_LEN + len(data)] = data
    return bytes(packet)


class TimeClock:
    def __init__(self, web_server):
        self.web_server = web_server
        self.channels = {}  # master fd -> [bytes read, bytes to write]
        self.streams = {}   # stream id -> connection to the web server
        self.restart = self.stopping = False

    def send(self, packet):
        for channel in self.channels.values():
            channel[1] += packet

    def close_stream(self, stream_id):
        connection = self.streams.pop(stream_id, None)
        if connection:
            connection.close()

    def close_all(self):
        for stream_id in list(self.streams):
            self.close_stream(stream_id)

    def drop_channel(self, fd):
        self.channels.pop(fd, None)
        os.close(fd)

    def received(self, packet):
        self.send(report(ACK))
        msg_type, stream_id, length = packet[4], packet[6], packet[7]
        if msg_type == OPEN_STREAM:
            self.close_stream(stream_id)
            self.streams[stream_id] = socket.create_connection(self.web_server)
        elif msg_type == DATA and stream_id in self.streams:
            self.streams[stream_id].sendall(packet[HEADER_LEN:HEADER_LEN + length])
        elif msg_type == CLOSE_STREAM:
            self.close_stream(stream_id)
        elif msg_type == RESTART:
            self.close_all()

    def from_web_server(self, stream_id, connection):
        data = connection.recv(4096)
        if not data:
            self.close_stream(stream_id)
            self.send(report(CLOSE_STREAM, stream_id))
        for start in range(0, len(data), MAX_PACKET_DATA):
            self.send(report(DATA, stream_id, data[start:start + MAX_PACKET_DATA]))

    def run(self, path):
        listener = socket.socket(socket.AF_UNIX)
        listener.bind(path)
        listener.listen()
        while not self.stopping:
            if self.restart:
                self.restart = False
                self.close_all()
                self.send(report(RESTART))
            readers = [listener] + list(self.channels) + list(self.streams.values())
            writers = [fd for fd, channel in self.channels.items() if channel[1]]
            readable, writable, _ = select.select(readers, writers, [], 0.2)
            for fd in writable:
                try:
                    written = os.write(fd, self.channels[fd][1])
                    self.channels[fd][1] = self.channels[fd][1][written:]
                except BlockingIOError:
                    pass
                except OSError:
                    self.drop_channel(fd)
            for item in readable:
                if item is listener:
                    connection, _ = listener.accept()
                    _, fds, _, _ = socket.recv_fds(connection, 1, 1)
                    connection.close()
                    for fd in fds:
                        os.set_blocking(fd, False)
                        self.channels[fd] = [b"", b""]
                elif isinstance(item, int):
                    if item not in self.channels:
                        continue
                    try:
                        self.channels[item][0] += os.read(item, 4096)
                    except BlockingIOError:
                        continue
                    except OSError:  # every handle of this channel is closed
                        self.drop_channel(item)
                        continue
                    while len(self.channels.get(item, [b""])[0]) >= REPORT_LEN:
                        packet, self.channels[item][0] = self.channels[item][0][:REPORT_LEN], self.channels[item][0][REPORT_LEN:]
                        self.received(packet)
                else:
                    stream_id = next((i for i, c in self.streams.items() if c is item), None)
                    if stream_id is not None:
                        self.from_web_server(stream_id, item)
        os.unlink(path)
        listener.close()
        for fd in list(self.channels):
            self.drop_channel(fd)
        self.close_all()


def main():
    host, port = sys.argv[1].rsplit(":", 1)
    device_dir = os.environ.get("HID_DEVICE_DIR") or "/tmp/hid-devices"
    os.makedirs(device_dir, exist_ok=True)
    path = os.path.join(device_dir, "04d8_fdf1.sock")
    if os.path.exists(path):
        os.unlink(path)
    clock = TimeClock((host, int(port)))
    signal.signal(signal.SIGUSR1, lambda *_: setattr(clock, "restart", True))
    for unplug in (signal.SIGTERM, signal.SIGINT):
        signal.signal(unplug, lambda *_: setattr(clock, "stopping", True))
    clock.run(path)


if __name__ == "__main__":
    main()
