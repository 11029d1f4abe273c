// Vallevan browser extension: hands the browser's downloads to Vallevan through its native
// messaging host (com.evvozo.vallevan). The host answers every message with {"tamam": bool, ...};
// when it cannot take a download, the browser keeps it.
"use strict";

const HOST = "com.evvozo.vallevan";

// URLs given back to the browser (Firefox); their new download is not handed over again.
const returned = new Set();

// Calls done with the host's reply, or null when the host could not be reached.
function ask(message, done) {
  chrome.runtime.sendNativeMessage(HOST, message, reply => {
    done(chrome.runtime.lastError ? null : reply);
  });
}

// Only plain web downloads can be fetched by Vallevan; blob:, data: and file: stay in the browser.
function wanted(url) {
  return /^https?:/i.test(url) && !returned.delete(url);
}

// The host's "indir" message for a browser download.
function indir(item) {
  const message = { tur: "indir", url: item.finalUrl || item.url, kullaniciAjani: navigator.userAgent, start: true };
  const name = (item.filename || "").split(/[\\/]/).pop();
  if (name) message.dosyaAdi = name;
  if (item.referrer) message.referans = item.referrer;
  const size = item.fileSize > 0 ? item.fileSize : item.totalBytes;
  if (size > 0) message.boyut = size;
  return message;
}

// Cancels the browser's copy and drops it from the browser's download list.
function drop(id) {
  chrome.downloads.cancel(id, () => {
    void chrome.runtime.lastError;
    chrome.downloads.erase({ id }, () => void chrome.runtime.lastError);
  });
}

const taken = reply => reply !== null && reply !== undefined && reply.tamam === true;

if (chrome.downloads.onDeterminingFilename) {
  // Chromium holds the download until suggest() is called: the host is asked first, and the
  // browser carries on with the download when the host says no.
  chrome.downloads.onDeterminingFilename.addListener((item, suggest) => {
    if (!wanted(item.finalUrl || item.url)) return false;
    ask(indir(item), reply => {
      if (taken(reply)) drop(item.id);
      suggest();
    });
    return true;
  });
} else {
  // Firefox has no such hold: the download is cancelled at once and started again in the
  // browser when the host says no.
  chrome.downloads.onCreated.addListener(item => {
    if (item.state !== "in_progress" || !wanted(item.url)) return;
    const message = indir(item);
    drop(item.id);
    ask(message, reply => {
      if (taken(reply)) return;
      returned.add(message.url);
      chrome.downloads.download({ url: message.url });
    });
  });
}

// On browser start and install the host is asked for its status, which also records the
// connection for Vallevan's settings page.
function hello() {
  ask({ tur: "durum" }, reply => console.log("Vallevan durum:", reply));
}
chrome.runtime.onStartup.addListener(hello);
chrome.runtime.onInstalled.addListener(hello);
