// renretra scanner — the launcher's page. Every API call carries the per-launch token from
// this page's own address (?t=…) as X-Launcher-Token.
"use strict";

const token = new URLSearchParams(location.search).get("t") || "";
const $ = (id) => document.getElementById(id);

const PHASES = { Idle: "Hazır", Scanning: "Taranıyor", Uploading: "Gönderiliyor", Done: "Tamamlandı", Failed: "Hata" };
const STATUSES = { Pending: "Bekliyor", Running: "Çalışıyor", Completed: "Tamamlandı", Failed: "Hata", TimedOut: "Zaman aşımı", Cancelled: "İptal" };
const SEVERITIES = { Critical: "Kritik", High: "Yüksek", Medium: "Orta", Low: "Düşük", Info: "Bilgi" };

let formFilled = false;
let resultShown = false;
// The result section follows the last local scan; an online scan after it does not bring it back.
let wantResult = true;
let closing = false;

function api(path, options) {
	const init = Object.assign({}, options);
	init.headers = Object.assign({ "X-Launcher-Token": token }, init.headers || {});
	return fetch(path, init);
}

async function post(path, body) {
	const res = await api(path, {
		method: "POST",
		headers: { "Content-Type": "application/json" },
		body: JSON.stringify(body || {}),
	});
	let data = {};
	try { data = await res.json(); } catch (e) { data = {}; }
	if (!res.ok && !data.error) data.error = "İstek başarısız (" + res.status + ").";
	return data;
}

function show(id, text) {
	const el = $(id);
	if (text) { el.textContent = text; el.hidden = false; }
	else { el.hidden = true; el.textContent = ""; }
}

function cell(row, text) {
	const td = document.createElement("td");
	td.textContent = text;
	row.appendChild(td);
}

function render(s) {
	$("version").textContent = s.clientVersion ? "v" + s.clientVersion : "";
	$("phase").textContent = PHASES[s.phase] || s.phase;
	$("percent").textContent = s.percent;
	$("bar").style.width = s.percent + "%";
	$("current").textContent = s.currentModule ? "· Modül: " + s.currentModule : "";
	$("findings").textContent = s.findingCount;
	$("fallback").hidden = !s.browserFallback;

	let limited = "";
	if (s.limited) {
		limited = "Yönetici yetkisi olmadan çalışıyor.";
		if (s.disabled && s.disabled.length) limited += " Kapalı modüller: " + s.disabled.join(", ") + ".";
	}
	show("limited", limited);
	show("error", s.error || "");
	show("scanid", s.scanId ? "Sonuç yetkiliye gönderildi. Tarama no: " + s.scanId : "");

	let queue = "";
	if (s.queued) queue = "Sonuç gönderilemedi ve kuyruğa alındı; program bir sonraki açılışta yeniden gönderecek.";
	if (s.queueCount > 0) queue += (queue ? " " : "") + "Kuyrukta bekleyen sonuç: " + s.queueCount + ".";
	show("queue", queue);

	const busy = s.phase === "Scanning" || s.phase === "Uploading";
	$("online").hidden = s.localOnly;
	if (!formFilled) {
		$("code").value = s.code || "";
		$("server").value = s.server || "";
		formFilled = true;
	}
	$("start").disabled = busy;
	$("local").hidden = !s.localAvailable;
	$("start-local").disabled = busy;

	const rows = $("modules");
	rows.textContent = "";
	for (const m of s.modules || []) {
		const tr = document.createElement("tr");
		cell(tr, m.id);
		cell(tr, m.name);
		cell(tr, STATUSES[m.status] || m.status);
		cell(tr, m.findingCount);
		rows.appendChild(tr);
	}
	const log = $("log");
	const atEnd = log.scrollTop + log.clientHeight >= log.scrollHeight - 4;
	log.textContent = (s.log || []).join("\n");
	if (atEnd) log.scrollTop = log.scrollHeight;

	if (wantResult && s.localRun && s.localResult && s.phase === "Done" && !resultShown) {
		resultShown = true;
		showResult(s);
	}
	if (busy) resultShown = false;
}

async function showResult(s) {
	$("score").textContent = s.score;
	$("verdict").textContent = s.riskLevel || "";
	const badges = $("badges");
	badges.textContent = "";
	for (const b of s.badges || []) {
		const span = document.createElement("span");
		span.className = "badge";
		span.textContent = b;
		badges.appendChild(span);
	}

	const res = await api("/api/result");
	if (res.ok) {
		const result = await res.json();
		const findings = (result.findings || []).filter((f) => !f.isDiagnostic && !f.suppressed);
		const rows = $("finding-rows");
		rows.textContent = "";
		for (const f of findings) {
			const tr = document.createElement("tr");
			cell(tr, SEVERITIES[f.severity] || f.severity);
			cell(tr, f.moduleId);
			cell(tr, f.title);
			cell(tr, f.description);
			rows.appendChild(tr);
		}
		$("no-findings").hidden = findings.length > 0;
	}
	const report = await api("/api/report");
	$("report").textContent = report.ok ? await report.text() : "";
	show("saved", "");
	show("save-error", "");
	$("result").hidden = false;
}

async function poll() {
	if (closing) return;
	try {
		const res = await api("/api/state");
		if (res.ok) render(await res.json());
		else show("error", res.status === 401 ? "Geçersiz oturum anahtarı: sayfayı programın verdiği adresle açın." : "Durum alınamadı (" + res.status + ").");
	} catch (e) {
		show("error", "Programa ulaşılamıyor; kapanmış olabilir.");
	}
	setTimeout(poll, 1000);
}

$("start-form").addEventListener("submit", async (ev) => {
	ev.preventDefault();
	show("start-error", "");
	const data = await post("/api/start", {
		code: $("code").value,
		server: $("server").value,
		includeRaw: $("raw").checked,
		includeFileList: $("filelist").checked,
	});
	show("start-error", data.error || "");
	if (!data.error) { $("result").hidden = true; wantResult = false; }
});

$("start-local").addEventListener("click", async () => {
	show("local-error", "");
	const data = await post("/api/start-local");
	show("local-error", data.error || "");
	if (!data.error) { $("result").hidden = true; resultShown = false; wantResult = true; }
});

$("save").addEventListener("click", async () => {
	show("saved", "");
	show("save-error", "");
	const data = await post("/api/save");
	if (data.error) show("save-error", data.error);
	else show("saved", "Kaydedildi: " + (data.saved || []).join(", "));
});

function exit() {
	if (closing) return;
	closing = true;
	api("/api/exit", { method: "POST", keepalive: true }).catch(() => {});
}

$("exit").addEventListener("click", () => {
	exit();
	for (const section of document.querySelectorAll("main > section")) section.hidden = true;
	$("closed").hidden = false;
});

window.addEventListener("pagehide", exit);

poll();
