#!/bin/bash
# Builds the host of ALBELOR.AV: FFmpeg 7.1 shared libraries and programs into /opt/ffmpeg-7.1,
# from Debian 13's (trixie) source package, plus the log callback stand-in from stubs/ and
# the Windows-style names that the library's DllImports use. Run as root; does nothing when
# /opt/ffmpeg-7.1 is complete.
set -euo pipefail

PREFIX=/opt/ffmpeg-7.1
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"

complete() {
	[ -x "$PREFIX/bin/ffmpeg" ] && [ -e "$PREFIX/lib/libavcodec.so.61" ] &&
		[ -e "$PREFIX/lib/avcodec-61.dll" ] && [ -e "$PREFIX/lib/avutil-59.dll" ]
}

if complete; then
	echo "FFmpeg 7.1 is in $PREFIX"
	exit 0
fi

if [ ! -e "$PREFIX/lib/libavcodec.so.61" ] || [ ! -x "$PREFIX/bin/ffmpeg" ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update
	apt-get install -y --no-install-recommends pkg-config nasm libx264-dev libmp3lame-dev \
		libvidstab-dev libvpx-dev libvorbis-dev xz-utils

	# the mirror this machine uses, read from its own apt sources
	URI=$(grep -h '^URIs:' /etc/apt/sources.list.d/*.sources 2>/dev/null | head -1 | awk '{print $2}' || true)
	if [ -z "$URI" ]; then
		URI=$(grep -h '^deb ' /etc/apt/sources.list 2>/dev/null | sed 's/\[[^]]*\]//' | head -1 | awk '{print $2}')
	fi

	WORK=$(mktemp -d)
	trap 'rm -rf "$WORK"' EXIT
	mkdir -p "$WORK/lists/partial" "$WORK/cache/archives/partial" "$WORK/src"
	echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $URI trixie main" > "$WORK/sources.list"
	APT=(apt-get -o Dir::Etc::SourceList="$WORK/sources.list" -o Dir::Etc::SourceParts=/dev/null
		-o Dir::State::Lists="$WORK/lists" -o Dir::Cache="$WORK/cache")
	"${APT[@]}" update
	(cd "$WORK/src" && "${APT[@]}" source --download-only ffmpeg)
	ORIG=$(ls "$WORK"/src/ffmpeg_7.1*.orig.tar.* | head -1)
	tar -xf "$ORIG" -C "$WORK/src"
	SRC=$(find "$WORK/src" -maxdepth 1 -mindepth 1 -type d -name 'ffmpeg*' | head -1)

	cd "$SRC"
	./configure --prefix="$PREFIX" --enable-shared --disable-static --disable-doc --disable-debug \
		--optflags=-O1 --enable-gpl --enable-libx264 --enable-libmp3lame --enable-libvidstab \
		--enable-libvpx --enable-libvorbis
	make -j"$(nproc)" install
	cd "$ROOT"
fi

# the stand-in for the log callback export of the maker's own build (Lib.SetLogLevel)
gcc -shared -fPIC -O1 -I"$PREFIX/include" "$ROOT/stubs/albelor_log.c" \
	-L"$PREFIX/lib" -lavutil -Wl,-rpath,"$PREFIX/lib" -o "$PREFIX/lib/avcodec-61.dll"

# the names the library's own DllImports use
ln -sf libavutil.so.59 "$PREFIX/lib/avutil-59.dll"

complete
echo "FFmpeg 7.1 built into $PREFIX"
