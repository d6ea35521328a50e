# Sourced by test.sh and start.sh: installs what is missing (Mono, Xvfb, nginx), gives a display
# (Xvfb on :99 where DISPLAY is unset) and builds the solution.
export PATH="$PATH:/usr/sbin:/sbin"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v Xvfb >/dev/null || need+=(xvfb)
command -v nginx >/dev/null || need+=(nginx-light)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
# A socket or lock left by an Xvfb that was killed answers no one: start a new one then.
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    if ! python3 -c 'import socket; socket.socket(socket.AF_UNIX).connect("/tmp/.X11-unix/X99")' 2>/dev/null; then
        rm -f /tmp/.X11-unix/X99 /tmp/.X99-lock
        Xvfb :99 -screen 0 1280x800x24 >/tmp/xvfb.log 2>&1 &
        for _ in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.2; done
        [ -e /tmp/.X11-unix/X99 ] || { echo "Xvfb did not start:" >&2; cat /tmp/xvfb.log >&2; }
    fi
fi
export MONO_IOMAP=all
dotnet build "$(dirname "${BASH_SOURCE[0]}")/Launchers.slnx" -nologo -v q
