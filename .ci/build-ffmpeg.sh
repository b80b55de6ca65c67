#!/usr/bin/env bash
# Builds the FFmpeg 7.1 shared libraries that FFmpeg.AutoGen 7.1.1 binds (Debian 12 ships only 5.1)
# from Debian's trixie source package, once, into a cache folder outside the checkout.
# Prints the folder that holds libavcodec.so.61 etc. The install folder is keyed on the configure
# flags, so a change to them builds anew beside an older build.
set -euo pipefail
flags=(--enable-shared --disable-static --disable-programs --disable-doc \
  --disable-avdevice --disable-avfilter --disable-network --disable-x86asm --disable-everything \
  --enable-decoder=pcm_s16le,pcm_s24le,pcm_s32le,pcm_f32le,flac,wavpack,mp3,aac,vorbis,opus,h264,mpeg2video,mpeg1video,mpeg4,mjpeg,png,ac3,mp2,dsd_lsbf,dsd_msbf,dsd_lsbf_planar,dsd_msbf_planar \
  --enable-demuxer=wav,flac,wv,mp3,mov,matroska,mpegps,mpegvideo,mpegts,ogg,aac,dsf,concat,image2,avi,hls \
  --enable-parser=h264,mpegvideo,mpeg4video,aac,flac,mpegaudio,ac3,opus,vorbis,png,mjpeg \
  --enable-protocol=file,concat,pipe)
cache="${MPCNE_FFMPEG_CACHE:-/var/cache/mpcne-ffmpeg}"
prefix="$cache/install-$(printf '%s\n' "${flags[@]}" | sha256sum | cut -c1-12)"
if [ -e "$prefix/lib/libavcodec.so.61" ]; then echo "$prefix/lib"; exit 0; fi
mkdir -p "$cache/src"
list=/etc/apt/sources.list.d/mpcne-trixie-src.sources
if [ ! -e "$list" ]; then
  uri=$(awk '/^URIs:/ {print $2; exit}' /etc/apt/sources.list.d/debian.sources)
  printf 'Types: deb-src\nURIs: %s\nSuites: trixie\nComponents: main\nSigned-By: /usr/share/keyrings/debian-archive-keyring.gpg\n' "$uri" > "$list"
fi
apt-get update -qq >&2
command -v make >/dev/null || apt-get install -y -qq build-essential >&2
command -v pkg-config >/dev/null || apt-get install -y -qq pkg-config >&2
cd "$cache/src"
ls ffmpeg_7.1*.dsc >/dev/null 2>&1 || apt-get source --download-only ffmpeg >&2
rm -rf build && mkdir build
tar -xf "$(ls ffmpeg_7.1*.orig.tar.* | head -n 1)" -C build --strip-components=1
cd build
./configure --prefix="$prefix" "${flags[@]}" >&2
make -j"$(nproc)" >&2
make install >&2
echo "$prefix/lib"
