#!/bin/bash
# Starts the program here from its output folder with the stand-ins: builds it, runs setup.sh,
# points config.json at the game stand-in (BrowserEngine ExternalBrowser, other keys kept), and
# runs it with Mono under the current display, or under a new Xvfb when there is none.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
bash "$root/stubs/setup.sh"
dotnet build "$root/src/ChestMaster.csproj" -v q -nologo >/dev/null
out="$root/src/bin/Debug/net48"
mkdir -p "$out/Settings"
[ -f "$root/stubs/game/gifts.txt" ] || printf '%s\n' "Сундук Склепа;Romashka;Склеп;15" "Редкий сундук;Oduvanchik;Склеп;20" "Золотой сундук;Vasilek;Кузница;10" > "$root/stubs/game/gifts.txt"
python3 - "$out/Settings/config.json" "$root/stubs/game/GiftScreen.exe" <<'PY'
import json, os, sys
path, game = sys.argv[1], sys.argv[2]
config = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
config.update(BrowserEngine="ExternalBrowser", ExternalBrowserPath=game)
# Debian's traineddata hold only the LSTM engine, so the default TesseractAndLstm could not load.
config.setdefault("Ocr", {"TextRecognitionMode": "LstmOnly", "TextLanguages": "rus+eng",
                          "LogRecognitionMode": "LstmOnly", "LogLanguages": "rus+eng"})
json.dump(config, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY
[ -f "$out/Settings/time.txt" ] || echo 700 > "$out/Settings/time.txt"
[ -f "$out/Settings/clicktime.txt" ] || echo 100 > "$out/Settings/clicktime.txt"
cd "$out"
export LD_LIBRARY_PATH="$root/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -n "$DISPLAY" ]; then
    exec mono ChestMaster.exe
else
    exec xvfb-run -a -s "-screen 0 1920x1080x24" mono ChestMaster.exe
fi
