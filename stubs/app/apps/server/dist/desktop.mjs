// Stand-in for the studio's server bundle: a plain page on 127.0.0.1:8787.
import http from "node:http";
import os from "node:os";

http.createServer((req, res) => {
  res.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
  res.end("<!doctype html><title>Studio</title><p>Studio stand-in server</p>\n");
}).listen(8787, "127.0.0.1", () => {
  console.log(`listening on 127.0.0.1:8787 KAMPUNG_DESKTOP=${process.env.KAMPUNG_DESKTOP} tmpdir=${os.tmpdir()}`);
});
