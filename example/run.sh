#!/usr/bin/env bash
# 在 127.0.0.1 上走一遍自更新：1.0.0 的加载包由 example（扮演 AutoCAD）运行，下载 1.1.0，
# 退出后由 stubs/powershell.exe → pwsh → apply-update.ps1 替换加载包。产物都在 example/out/。
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD out=$PWD/example/out
rm -rf "$out" && mkdir -p "$out/server"
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
export PATH="$root/stubs:$root/.tools:$PATH"

# 1. 1.0.0 的加载包：<bundle>/PackageContents.xml 与 Contents/net8
dotnet publish example -c Release -p:Version=1.0.0 -o "$out/bundle/Contents/net8"
cp src/PackageContents.xml "$out/bundle/"

# 2. 1.1.0 的更新包（net48 与 net8）、zip 与 host.json
dotnet build src -c Release -f net48 -p:Version=1.1.0 -o "$out/package/Contents/net48"
dotnet build src -c Release -f net8.0 -p:Version=1.1.0 -o "$out/package/Contents/net8"
cp src/PackageContents.xml "$out/package/"
(cd "$out/package" && python3 -m zipfile -c "$out/server/acad-1.1.0.zip" PackageContents.xml Contents)
sha=$(sha256sum "$out/server/acad-1.1.0.zip" | cut -d' ' -f1)
printf '{"version":"1.1.0","assets":{"acad":{"url":"acad-1.1.0.zip","sha256":"%s"}}}\n' "$sha" >"$out/server/host.json"

# 3. 更新服务器、config.json，运行示例
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out/server" >"$out/server.log" 2>&1 &
server=$!
trap 'kill "$server"' EXIT
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
export XDG_CONFIG_HOME=$out/config
mkdir -p "$XDG_CONFIG_HOME/GALRANO"
printf '{"hostUpdateUrl":"http://127.0.0.1:%s/host.json"}\n' "$port" >"$XDG_CONFIG_HOME/GALRANO/config.json"
dotnet "$out/bundle/Contents/net8/GALRANO.Example.dll"

# 4. 等安装程序写完日志，显示日志与加载包里的程序版本
log=$XDG_CONFIG_HOME/GALRANO/logs/update.log
for _ in $(seq 120); do grep -qE '安装完成|安装失败' "$log" 2>/dev/null && break; sleep 1; done
cat "$log"
pwsh -NoProfile -Command "'加载包 Contents/net8 的程序版本：' + [Reflection.AssemblyName]::GetAssemblyName('$out/bundle/Contents/net8/GALRANO.Acad.dll').Version"
