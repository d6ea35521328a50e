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
if [ -z "${DISPLAY:-}" ]; then
    [ -e /tmp/.X11-unix/X99 ] || { Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 2; }
    export DISPLAY=:99
fi
export MONO_IOMAP=all
dotnet build "$(dirname "${BASH_SOURCE[0]}")/Launchers.slnx" -nologo -v q
