"use strict";

const element = (id) => document.getElementById(id);
// The workstation login grant from the framing portal comes in the URL fragment, which never reaches the agent.
const loginGrant = location.hash.length > 1 ? decodeURIComponent(location.hash.slice(1)) : null;
history.replaceState(null, "", location.pathname);
let organizations = [];
let context = null;
let certificates = [];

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

function fill(select, items, label) {
  select.replaceChildren(...items.map((item, index) => new Option(label(item), String(index))));
}

async function loadOrganizations() {
  const data = await call("/v1/chz/browser-auth/organizations");
  organizations = data.organizations;
  fill(element("organization"), organizations, (item) => "ИНН " + item.inn);
  const current = organizations.findIndex((item) => item.legalEntityId === data.currentLegalEntityId);
  element("organization").value = String(Math.max(current, 0));
  element("state").textContent = data.productionReady ? "сессия активна" : "вход не выполнен";
  await loadContext();
}

async function loadContext() {
  const organization = organizations[Number(element("organization").value)];
  context = await call("/v1/chz/browser-auth/context", {
    schema: "velrinix.workstation-agent.chz.browser-auth.context-request.v1",
    tenantId: organization.tenantId,
    legalEntityId: organization.legalEntityId
  });
  const all = await CertificateAgent.list();
  certificates = all.filter((entry) => context.allowedCertificateSha256.includes(entry.sha256));
  fill(element("certificate"), certificates, (entry) => entry.subject + " (до " + entry.validTo.slice(0, 10) + ")");
}

async function signIn() {
  const entry = certificates[Number(element("certificate").value)];
  if (!entry) {
    throw new Error("CERTIFICATE_NOT_AVAILABLE");
  }
  const binding = { tenantId: context.tenantId, legalEntityId: context.legalEntityId, certificateSha256: entry.sha256 };
  await call("/v1/certificate/select", {
    schema: "velrinix.workstation-agent.certificate.select.v1",
    tenantId: context.tenantId,
    certificateSha256: entry.sha256,
    carrierType: "rutoken",
    validFromUtc: entry.validFrom,
    validToUtc: entry.validTo,
    hasPrivateKey: entry.hasPrivateKey,
    digitalSignatureEnabled: true
  });
  const challenge = await call("/v1/chz/browser-auth/begin", {
    schema: "velrinix.workstation-agent.chz.browser-auth.begin.v1",
    ...binding,
    workstationLoginGrant: loginGrant
  });
  const signed = await CertificateAgent.signAttached(entry, challenge.challenge);
  const accepted = await call("/v1/chz/browser-auth/complete", {
    schema: "velrinix.workstation-agent.chz.browser-auth.complete.v1",
    authenticationAttemptId: challenge.authenticationAttemptId,
    capability: challenge.capability,
    ...binding,
    challengeSha256: await CertificateAgent.sha256Hex(new TextEncoder().encode(challenge.challenge)),
    attachedSignatureBase64: signed.signature,
    attachedSignatureVerifiedLocally: signed.verified,
    attachedContentMatchesChallenge: signed.contentMatches
  });
  element("state").textContent = accepted.resultCode;
}

async function run(action) {
  try {
    element("error").textContent = "";
    await action();
  } catch (error) {
    element("error").textContent = error.message;
  }
}

element("organization").addEventListener("change", () => run(loadContext));
element("signin").addEventListener("click", () => run(signIn));
run(loadOrganizations);
