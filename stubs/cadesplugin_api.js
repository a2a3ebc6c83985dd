// Stand-in for CryptoPro's browser plug-in (cadesplugin_api.js with its extension and native signing service,
// a device this machine does not have). Served at /chz-auth/vendor/cadesplugin_api.js. It offers the members
// the /chz-auth/ page calls, with the certificates of the fixture below, which the server stand-in
// (stubs/JalvaRa.StandIn/ChzCertificateFixture.cs) reads from this same file.
// A certificate is its "DER" bytes (certificateBase64); its fingerprint is their SHA-256.
// An attached "CAdES-BES" signature is base64 of the JSON
// {"format":"jalvara-stand-in-cades-bes","certificateSha256":"<hex>","content":"<base64 of the signed bytes>"}:
// it carries the signed content and the signer's fingerprint, so the stand-ins can check what it covers.
"use strict";

(function () {
  // --- certificate fixture (JSON) ---
  const fixture = {
    "organization": {
      "tenantId": "3f1c2b7e-5d2a-4c1e-9a47-0c6e2f8b9d11",
      "legalEntityId": "8a6d4e20-7b3f-4f59-b2c8-1e5a9c3d7f42",
      "organisationInn": "6671000000"
    },
    "certificates": [
      {
        "subjectName": "CN=Иванов Иван Иванович, T=Генеральный директор, O=ООО Ромашка, INN=6671000000",
        "certificateBase64": "SmFsdmFSYSBzdGFuZC1pbiBjZXJ0aWZpY2F0ZTogZGlyZWN0b3IgNjY3MTAwMDAwMA==",
        "validFrom": "2025-01-01T00:00:00.000Z",
        "validTo": "2035-01-01T00:00:00.000Z",
        "requiresMchd": false
      },
      {
        "subjectName": "CN=Петрова Анна Сергеевна, T=Кладовщик, O=ООО Ромашка, INN=6671000000",
        "certificateBase64": "SmFsdmFSYSBzdGFuZC1pbiBjZXJ0aWZpY2F0ZTogcmVwcmVzZW50YXRpdmUgNjY3MTAwMDAwMA==",
        "validFrom": "2025-01-01T00:00:00.000Z",
        "validTo": "2035-01-01T00:00:00.000Z",
        "requiresMchd": true
      }
    ]
  };
  // --- end of certificate fixture ---

  const toBytes = (base64) => Uint8Array.from(atob(base64), (c) => c.charCodeAt(0));
  const toBase64 = (bytes) => btoa(String.fromCharCode(...bytes));
  async function sha256Hex(bytes) {
    const digest = new Uint8Array(await crypto.subtle.digest("SHA-256", bytes));
    return Array.from(digest, (b) => b.toString(16).padStart(2, "0")).join("");
  }

  function certificate(entry) {
    return {
      SubjectName: Promise.resolve(entry.subjectName),
      ValidFromDate: Promise.resolve(entry.validFrom),
      ValidToDate: Promise.resolve(entry.validTo),
      HasPrivateKey: () => Promise.resolve(true),
      Export: () => Promise.resolve(entry.certificateBase64)
    };
  }

  const objects = {
    "CAdESCOM.Store": () => {
      const certificates = fixture.certificates.map(certificate);
      return {
        Open: () => Promise.resolve(),
        Close: () => Promise.resolve(),
        Certificates: Promise.resolve({
          Count: Promise.resolve(certificates.length),
          Item: (index) => Promise.resolve(certificates[index - 1])
        })
      };
    },
    "CAdESCOM.CPSigner": () => {
      const signer = { certificate: null };
      signer.propset_Certificate = (value) => { signer.certificate = value; return Promise.resolve(); };
      return signer;
    },
    "CAdESCOM.CadesSignedData": () => {
      const data = { encoding: 0, content: "" };
      data.propset_ContentEncoding = (value) => { data.encoding = value; return Promise.resolve(); };
      data.propset_Content = (value) => { data.content = value; return Promise.resolve(); };
      Object.defineProperty(data, "Content", { get: () => Promise.resolve(data.content) });
      data.SignCades = async (signer, type, detached) => {
        if (data.encoding !== plugin.CADESCOM_BASE64_TO_BINARY || detached || !signer.certificate) {
          throw new Error("The stand-in signs attached base64 content with a chosen certificate only.");
        }
        const certificateSha256 = await sha256Hex(toBytes(await signer.certificate.Export(0)));
        const json = JSON.stringify({ format: "jalvara-stand-in-cades-bes", certificateSha256, content: data.content });
        return toBase64(new TextEncoder().encode(json));
      };
      data.VerifyCades = async (signature, type, detached) => {
        const signed = JSON.parse(new TextDecoder().decode(toBytes(signature)));
        const known = await Promise.all(fixture.certificates.map((entry) => sha256Hex(toBytes(entry.certificateBase64))));
        if (detached || signed.format !== "jalvara-stand-in-cades-bes" || !known.includes(signed.certificateSha256)) {
          throw new Error("The signature is not valid.");
        }
        data.content = signed.content;
      };
      return data;
    }
  };

  const plugin = Promise.resolve();
  Object.assign(plugin, {
    CAPICOM_CURRENT_USER_STORE: 2,
    CAPICOM_MY_STORE: "My",
    CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED: 2,
    CADESCOM_CADES_BES: 1,
    CADESCOM_BASE64_TO_BINARY: 1,
    CreateObjectAsync: (name) => objects[name]
      ? Promise.resolve(objects[name]())
      : Promise.reject(new Error("Unknown object " + name))
  });
  window.cadesplugin = plugin;
})();
