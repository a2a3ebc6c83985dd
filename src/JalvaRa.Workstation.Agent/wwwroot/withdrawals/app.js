"use strict";

// The framing portal's origins (VelrinixServerAddresses.Origins): it sends the challenge with postMessage.
const portals = ["https://portal-a.example", "https://portal-b.example"];
const element = (id) => document.getElementById(id);
let portal = null;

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

async function run(action) {
  try {
    element("error").textContent = "";
    await action();
  } catch (error) {
    element("error").textContent = error.message;
  }
}

async function load() {
  const context = await call("/v1/withdrawals/context");
  element("device").textContent = context.deviceId;
  element("legalEntity").textContent = context.legalEntityId;
  element("expires").textContent = context.sessionExpiresAtUtc;
  const places = await call("/v1/withdrawals/places");
  element("places").replaceChildren(...places.entries.map((place) => {
    const item = document.createElement("li");
    item.textContent = place.address + (place.kpp ? " (КПП " + place.kpp + ")" : "") + " — " + place.fiasId;
    return item;
  }));
}

async function submit() {
  element("result").textContent = "";
  const result = await call("/v1/withdrawals/submit", JSON.parse(element("challenge").value));
  element("result").textContent = result.status;
  if (portal) {
    portal.source.postMessage({ type: "jalvara-withdrawal-result", status: result.status, documentId: result.documentId }, portal.origin);
  }
}

window.addEventListener("message", (event) => {
  if (portals.includes(event.origin) && event.data && event.data.nonce) {
    portal = event;
    element("challenge").value = JSON.stringify(event.data, null, 2);
  }
});
element("submit").addEventListener("click", () => run(submit));
const frame = window.opener || (window.parent !== window ? window.parent : null);
if (frame) {
  portals.forEach((origin) => frame.postMessage({ type: "jalvara-withdrawal-ready" }, origin));
}
run(load);
