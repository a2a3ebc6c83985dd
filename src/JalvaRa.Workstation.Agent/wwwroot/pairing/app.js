"use strict";

const element = (id) => document.getElementById(id);
let timer = null;

async function call(path, body) {
  const response = await fetch(path, {
    method: "POST",
    headers: { "Content-Type": "application/json", "X-VELRINIX-Agent-Request": "1" },
    body: JSON.stringify(body || {})
  });
  const data = await response.json();
  if (!response.ok) {
    throw new Error(data.code || String(response.status));
  }
  return data;
}

function show(view) {
  element("state").textContent = view.state;
  element("start").hidden = view.state !== "idle";
  element("pending").hidden = view.state !== "pending";
  element("connected").hidden = view.state !== "connected";
  element("code").textContent = view.code || "";
  element("configure").hidden = (view.capabilities & 1) === 0;
  if (view.state === "pending" && timer === null) {
    timer = setInterval(() => run(() => call("/v1/device-pairing/poll")), 5000);
  } else if (view.state !== "pending" && timer !== null) {
    clearInterval(timer);
    timer = null;
  }
}

async function run(action) {
  try {
    element("error").textContent = "";
    const view = await action();
    if (view && view.state) {
      show(view);
    }
  } catch (error) {
    element("error").textContent = error.message;
  }
}

element("begin").addEventListener("click", () => run(() => call("/v1/device-pairing/start", {
  capabilities: (element("print").checked ? 1 : 0) | (element("signature").checked ? 2 : 0)
})));
element("configure").addEventListener("click", () => run(() => call("/v1/device-pairing/configure-print")));
run(() => call("/v1/device-pairing/state"));
