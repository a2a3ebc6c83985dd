"use strict";

// The CryptoPro browser plug-in (cadesplugin): the certificates of the user's store and attached signatures.
const CertificateAgent = (() => {
  const toBase64 = (bytes) => btoa(String.fromCharCode(...bytes));
  const fromBase64 = (text) => Uint8Array.from(atob(text), (c) => c.charCodeAt(0));

  async function sha256Hex(bytes) {
    const digest = new Uint8Array(await crypto.subtle.digest("SHA-256", bytes));
    return Array.from(digest, (b) => b.toString(16).padStart(2, "0")).join("");
  }

  // Each certificate with its SHA-256 fingerprint (of the DER) and validity.
  async function list() {
    await cadesplugin;
    const store = await cadesplugin.CreateObjectAsync("CAdESCOM.Store");
    await store.Open(cadesplugin.CAPICOM_CURRENT_USER_STORE, cadesplugin.CAPICOM_MY_STORE,
      cadesplugin.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED);
    try {
      const certificates = await store.Certificates;
      const count = await certificates.Count;
      const result = [];
      for (let index = 1; index <= count; index++) {
        const certificate = await certificates.Item(index);
        result.push({
          certificate,
          sha256: await sha256Hex(fromBase64(await certificate.Export(0))),
          subject: await certificate.SubjectName,
          validFrom: new Date(await certificate.ValidFromDate).toISOString(),
          validTo: new Date(await certificate.ValidToDate).toISOString(),
          hasPrivateKey: await certificate.HasPrivateKey()
        });
      }
      return result;
    } finally {
      await store.Close();
    }
  }

  // An attached CAdES-BES signature of the text (UTF-8), verified here before it leaves the page.
  async function signAttached(entry, text) {
    const content = toBase64(new TextEncoder().encode(text));
    const signer = await cadesplugin.CreateObjectAsync("CAdESCOM.CPSigner");
    await signer.propset_Certificate(entry.certificate);
    const data = await cadesplugin.CreateObjectAsync("CAdESCOM.CadesSignedData");
    await data.propset_ContentEncoding(cadesplugin.CADESCOM_BASE64_TO_BINARY);
    await data.propset_Content(content);
    const signature = (await data.SignCades(signer, cadesplugin.CADESCOM_CADES_BES, false)).replace(/\s/g, "");
    const check = await cadesplugin.CreateObjectAsync("CAdESCOM.CadesSignedData");
    await check.propset_ContentEncoding(cadesplugin.CADESCOM_BASE64_TO_BINARY);
    await check.VerifyCades(signature, cadesplugin.CADESCOM_CADES_BES, false);
    return { signature, verified: true, contentMatches: (await check.Content) === content };
  }

  return { list, signAttached, sha256Hex };
})();
