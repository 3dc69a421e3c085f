#!/usr/bin/env python3
# Stand-in for an IP camera: ffmpeg's moving test picture as H.264 in MPEG-TS over HTTP at
# http://127.0.0.1:PORT/cam1 (PORT the first argument, 8080 by default). As a camera does, it serves
# any number of clients at once, each from where the picture is when it comes.
import http.server, queue, signal, subprocess, sys, threading

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
ffmpeg = subprocess.Popen(['ffmpeg', '-nostdin', '-loglevel', 'error', '-re', '-f', 'lavfi',
                           '-i', 'testsrc=size=352x288:rate=25', '-c:v', 'libx264', '-preset', 'ultrafast',
                           '-tune', 'zerolatency', '-g', '25', '-pix_fmt', 'yuv420p', '-f', 'mpegts', '-'],
                          stdout=subprocess.PIPE)
clients = set()
lock = threading.Lock()


class Camera(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != '/cam1':
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Type', 'video/mp2t')
        self.end_headers()
        # About ten seconds of picture; a client that falls further behind is dropped.
        q = queue.Queue(2000)
        with lock:
            clients.add(q)
        try:
            while True:
                self.wfile.write(q.get(timeout=5))
        except (OSError, queue.Empty):
            pass
        finally:
            with lock:
                clients.discard(q)

    def log_message(self, format, *args):
        pass


server = http.server.ThreadingHTTPServer(('127.0.0.1', port), Camera)
threading.Thread(target=server.serve_forever, daemon=True).start()
signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))
try:
    # Whole 188-byte TS packets, so that every client starts on a packet's boundary.
    for chunk in iter(lambda: ffmpeg.stdout.read(188 * 7), b''):
        with lock:
            for q in list(clients):
                try:
                    q.put_nowait(chunk)
                except queue.Full:
                    clients.discard(q)
finally:
    ffmpeg.kill()
