// Stand-in for the game, which can't be had here: it writes a save as the game does, the
// JSON read on stdin compressed with LZString.compressToBase64, to stdout.
process.stdout.write(require("lz-string").compressToBase64(require("fs").readFileSync(0, "utf8")));
