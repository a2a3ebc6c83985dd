"use strict";

const element = (id) => document.getElementById(id);
let organizationId = null;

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

function anchorText(anchor) {
  return anchor ? `${anchor.deviceId} / ${anchor.previousDeviceId} / ${anchor.slotId}` : "нет";
}

function show(status) {
  organizationId = status.organizationId;
  element("state").textContent = status.state;
  element("organization").textContent = status.organizationId;
  element("device").textContent = status.deviceId;
  element("capabilities").textContent =
    [(status.capabilities & 1) ? "печать" : "", (status.capabilities & 2) ? "подпись" : ""].filter(Boolean).join(", ");
  element("session").textContent = status.chz.sessionActive
    ? `активна до ${status.chz.sessionExpiresAtUtc}, юрлицо ${status.chz.legalEntityId}`
    : "нет";
  element("worker").textContent =
    `${status.chz.workerPhase} (${status.chz.workerLastSafeCode})${status.chz.circuitOpen ? ", приостановлена" : ""}`;
  element("task").textContent =
    status.workerCurrent === null ? "не найдена" : status.workerCurrent ? "актуальна" : "не актуальна";
  element("anchor").textContent = anchorText(status.anchor);
}

async function run(action) {
  try {
    element("error").textContent = "";
    await action();
  } catch (error) {
    element("error").textContent = error.message;
  }
}

const refresh = () => run(async () => show(await call("/v1/workplace/status", organizationId ? { organizationId } : {})));

element("refresh").addEventListener("click", refresh);
element("binding").addEventListener("click", () => run(async () => {
  const binding = await call("/v1/workplace/binding", { organizationId });
  element("result").textContent = "Привязка печати: " + anchorText(binding.anchor);
}));
element("confirm").addEventListener("click", () => run(async () => {
  const confirmation = await call("/v1/workplace/confirm", { organizationId });
  element("result").textContent = confirmation.confirmed
    ? "Привязка подтверждена: " + anchorText(confirmation.anchor)
    : "Привязка не подтверждена: " + anchorText(confirmation.anchor);
}));
element("wake").addEventListener("click", () => run(async () => {
  const wake = await call("/v1/workplace/wake-print", { organizationId });
  element("result").textContent = wake.accepted ? "Печать разбужена." : "Печать не ответила.";
}));
refresh();
