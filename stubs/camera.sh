#!/usr/bin/env bash
# Stand-in for an IP camera: ffmpeg's moving test picture as H.264 in MPEG-TS over HTTP at
# http://127.0.0.1:${1:-8080}/cam1, started again each time its client goes.
port=${1:-8080}
trap 'kill $ffmpeg 2>/dev/null; exit' TERM INT
while true; do
    ffmpeg -nostdin -loglevel error -re -f lavfi -i testsrc=size=352x288:rate=25 \
        -c:v libx264 -preset ultrafast -tune zerolatency -g 25 -pix_fmt yuv420p \
        -f mpegts -listen 1 "http://127.0.0.1:$port/cam1" &
    ffmpeg=$!
    wait $ffmpeg || sleep 1
done
