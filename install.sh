#!/bin/bash
# Installs what a new machine lacks: Mono (with ASP.NET MVC 3), the FastCGI host, nginx and PostgreSQL.
set -e
export DEBIAN_FRONTEND=noninteractive
need=""
for p in mono-complete mono-fastcgi-server4 nginx-light postgresql libmono-system-web-mvc3.0-cil; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  apt-get install -y -qq $need >/dev/null
fi
