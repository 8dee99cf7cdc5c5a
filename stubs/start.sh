#!/usr/bin/env bash
# Starts the program the way its users do, with the stand-ins in place of what is not here:
# an Xvfb display :99 with a system tray (trayer), both outliving the program (Restart starts a
# new process), the decoder and the NDI Bridge Service stand-ins, the built
# wn_contribution_for_ndi.exe under mono with stubs/bin on PATH and
# HOME=${WNC_HOME:-/tmp/wnc-home} (settings.json copied from settings.example.json when missing),
# and last, in the foreground, the stand-in cloud server on 127.0.0.1:8000: type "NAME JSON"
# lines to send events; Ctrl+C stops it.
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
home=${WNC_HOME:-/tmp/wnc-home}
mkdir -p "$home/.config/meldefen_connect"
[ -f "$home/.config/meldefen_connect/settings.json" ] || cp "$stubs/settings.example.json" "$home/.config/meldefen_connect/settings.json"
[ -e /tmp/.X11-unix/X99 ] || { Xvfb :99 -screen 0 1280x800x24 -noreset >/dev/null 2>&1 & sleep 1
  DISPLAY=:99 trayer --edge bottom --align right --widthtype request >/dev/null 2>&1 & sleep 1; }
node "$stubs/decoder.js" >"$home/decoder.log" 2>&1 &
node "$stubs/bridge-service.js" 8090 >"$home/bridge-service.log" 2>&1 &
(cd "$home" && env -u XDG_CONFIG_HOME HOME="$home" DISPLAY=:99 PATH="$stubs/bin:$PATH" \
  STUB_NDI_SOURCES="${STUB_NDI_SOURCES:-CAM1 (Camera 1)|CAM2 (Camera 2)}" STUB_AUDIO_INPUTS="${STUB_AUDIO_INPUTS:-Mic}" STUB_AUDIO_OUTPUTS="${STUB_AUDIO_OUTPUTS:-Speakers}" \
  mono "$stubs/../002_wncontributionforndi/bin/Debug/net48/wn_contribution_for_ndi.exe" >"$home/daemon.log" 2>&1 &)
echo "daemon log: $home/daemon.log; type events, e.g.: listFreeAudioDevices {}"
node "$stubs/cloud-server.js" 8000
