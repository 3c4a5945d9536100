#!/bin/sh
# Stand-in for the Codex CLI (codex.cmd on Windows). The wizard only locates it and writes its path
# into the settings; run, it only says what it is.
echo "codex stand-in"
