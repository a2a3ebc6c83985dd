"use strict";

const element = (id) => document.getElementById(id);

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

function cell(row, text) {
  row.insertCell().textContent = text || "";
}

async function load() {
  try {
    element("error").textContent = "";
    element("legalEntity").textContent = (await call("/v1/places/context")).legalEntityId;
    const directory = await call("/v1/places/directory");
    const table = element("places");
    table.replaceChildren();
    for (const place of directory.results) {
      const row = table.insertRow();
      cell(row, place.address);
      cell(row, place.kpp);
      cell(row, place.fiasId);
    }
  } catch (error) {
    element("error").textContent = error.message;
  }
}

element("refresh").addEventListener("click", load);
load();
