// WebRTC Invitation Manager browser UI: login, lookups, invitations, templates, signatures, studio defaults, live reload.
(function () {
  'use strict';

  var $ = function (id) { return document.getElementById(id); };
  var state = {
    me: null, lookups: { devices: [], zones: [], studios: [], callInLines: [] }, invitations: [],
    invTemplates: [], emailTemplates: [], signatures: [], emailDefaults: {}, invDefaults: {}, hub: null
  };
  var LANGS = ['', 'de', 'en', 'es', 'fr', 'it'];
  var TOKENS = ['name', 'label', 'description', 'device', 'studio', 'link', 'validFrom', 'validTo', 'timezone', 'gmt', 'qrcode'];
  var DURATIONS = { '': 'custom', '30m': '30 minutes', '1h': '1 hour', '2h': '2 hours', '4h': '4 hours', '1d': '1 day', '1w': '1 week' };

  function esc(s) {
    return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) {
      return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c];
    });
  }

  function errorText(status, data) {
    if (data && data.errors) return Object.keys(data.errors).map(function (k) { return data.errors[k].join(' '); }).join('\n');
    if (data && (data.message || data.detail || data.title)) return data.message || data.detail || data.title;
    if (typeof data === 'string' && data) return data;
    return status === 403 ? 'Not allowed.' : 'Request failed (HTTP ' + status + ').';
  }

  function api(method, url, body) {
    var opts = { method: method, credentials: 'same-origin', headers: {} };
    if (body !== undefined) { opts.headers['Content-Type'] = 'application/json'; opts.body = JSON.stringify(body); }
    return fetch(url, opts).then(function (res) {
      return res.text().then(function (text) {
        var data = null;
        try { data = text ? JSON.parse(text) : null; } catch (e) { data = text; }
        if (res.status === 401 && url.indexOf('/api/account/') !== 0) { showLogin(); }
        if (!res.ok) { var err = new Error(errorText(res.status, data)); err.status = res.status; throw err; }
        return data;
      });
    });
  }

  function setStatus(msg) { $('status').textContent = msg || ''; }
  function fail(e) { setStatus(e.message || String(e)); }
  function isAdmin() { return !!(state.me && state.me.user && state.me.user.isAdmin); }

  // ---------- login ----------
  function showLogin() {
    stopHub();
    state.me = null;
    $('appView').hidden = true; $('who').hidden = true; $('loginView').hidden = false;
  }

  function showApp(me) {
    state.me = me;
    $('loginView').hidden = true; $('appView').hidden = false; $('who').hidden = false;
    $('whoName').textContent = me.username + (me.user && me.user.isAdmin ? ' (administrator)' : '');
    document.querySelectorAll('.adminOnly').forEach(function (el) { el.hidden = !isAdmin(); });
    startHub();
    loadAll();
  }

  function checkSession() {
    return api('GET', '/api/account/me').then(showApp, showLogin);
  }

  $('loginForm').addEventListener('submit', function (ev) {
    ev.preventDefault();
    var f = ev.target;
    $('loginError').textContent = '';
    api('POST', '/api/account/login', { username: f.username.value, password: f.password.value })
      .then(function () { f.password.value = ''; return checkSession(); })
      .catch(function (e) { $('loginError').textContent = e.message; });
  });

  $('logoutBtn').addEventListener('click', function () {
    api('POST', '/api/account/logout').then(showLogin, showLogin);
  });

  // ---------- tabs ----------
  $('tabs').addEventListener('click', function (ev) {
    var tab = ev.target.getAttribute('data-tab');
    if (!tab) return;
    document.querySelectorAll('#tabs button').forEach(function (b) { b.classList.toggle('active', b === ev.target); });
    document.querySelectorAll('.tab').forEach(function (t) { t.hidden = t.id !== 'tab-' + tab; });
  });

  // ---------- access restriction from the user's claims ----------
  // MCS stores zone/studio claims as "<device>:<n>", this tool's ids are "<device>_z<n>" / "<device>_st<n>".
  function claimId(value, sep) {
    if (!value) return null;
    var i = value.lastIndexOf(':');
    return i < 0 ? value : value.substring(0, i) + sep + value.substring(i + 1);
  }

  function studioVisible(studioId) {
    var u = state.me && state.me.user;
    if (!u) return false;
    var studio = state.lookups.studios.find(function (s) { return s.id === studioId; });
    var deviceId = studio ? studio.deviceId : studioId.substring(0, studioId.lastIndexOf('_st'));
    if (u.deviceId && u.deviceId !== 'all' && u.deviceId !== deviceId) return false;
    if (u.visibility === 'zone') return !!studio && studio.zoneId === claimId(u.zoneId, '_z');
    if (u.visibility === 'studio') return studioId === claimId(u.studioId, '_st');
    return true;
  }

  function visibleStudios() { return state.lookups.studios.filter(function (s) { return studioVisible(s.id); }); }
  function deviceName(id) { var d = state.lookups.devices.find(function (x) { return x.id === id; }); return d ? d.name : id; }
  function studioName(id) { var s = state.lookups.studios.find(function (x) { return x.id === id; }); return s ? s.name : id; }

  // ---------- loading ----------
  function loadLookups() {
    return api('GET', '/api/invitations/devices').then(function (d) { state.lookups = d; renderDevices(); });
  }
  function loadInvitations() {
    return api('GET', '/api/invitations').then(function (list) { state.invitations = list || []; renderInvitations(); });
  }
  function loadTemplates() {
    return Promise.all([
      api('GET', '/api/invitation-templates'), api('GET', '/api/email-templates'), api('GET', '/api/email-signatures'),
      api('GET', '/api/studio-email-defaults'), api('GET', '/api/studio-invitation-defaults')
    ]).then(function (r) {
      state.invTemplates = r[0] || []; state.emailTemplates = r[1] || []; state.signatures = r[2] || [];
      state.emailDefaults = r[3] || {}; state.invDefaults = r[4] || {};
      ['invTemplates', 'emailTemplates', 'signatures'].forEach(renderList);
      renderDefaults();
    });
  }
  function loadAll() {
    setStatus('');
    return loadLookups().then(function () { return Promise.all([loadInvitations(), loadTemplates()]); }).catch(fail);
  }

  function table(el, headers, rows) {
    el.innerHTML = '<tr>' + headers.map(function (h) { return '<th>' + esc(h) + '</th>'; }).join('') + '</tr>'
      + (rows.length ? rows.join('') : '<tr><td colspan="' + headers.length + '" class="muted">none</td></tr>');
  }
  function row(cells) { return '<tr>' + cells.map(function (c) { return '<td>' + c + '</td>'; }).join('') + '</tr>'; }

  function renderDevices() {
    var l = state.lookups;
    table($('devicesTable'), ['Id', 'Name', 'Type', 'Lines'], l.devices.map(function (d) { return row([esc(d.id), esc(d.name), esc(d.typeName), esc(d.lineCount)]); }));
    table($('zonesTable'), ['Id', 'Name', 'Device'], l.zones.map(function (z) { return row([esc(z.id), esc(z.name), esc(deviceName(z.deviceId))]); }));
    table($('studiosTable'), ['Id', 'Name', 'Device', 'Zone'], l.studios.map(function (s) { return row([esc(s.id), esc(s.name), esc(deviceName(s.deviceId)), esc(s.zoneId || '')]); }));
    table($('linesTable'), ['Id', 'Label', 'Device', 'Studio'], l.callInLines.map(function (c) { return row([esc(c.id), esc(c.label), esc(deviceName(c.deviceId)), esc(studioName(c.studioId))]); }));
    if (!l.devices.length) setStatus('No hybrid device with a WebRTC Invitation Manager licence is configured.');
  }

  // ---------- invitations ----------
  function renderInvitations() {
    var list = state.invitations.filter(function (i) { return studioVisible(i.studioId); });
    table($('invitationsTable'), ['Label', 'Guest', 'E-mail', 'Device / studio', 'Valid', 'Lines', ''], list.map(function (i) {
      return row([esc(i.label), esc(i.name), esc(i.email), esc(deviceName(i.deviceId) + ' / ' + studioName(i.studioId)),
        esc((i.validStart || '') + ' - ' + (i.validEnd || '') + ' ' + (i.timezone || '')), esc((i.callInLines || []).join(', ')),
        '<button type="button" data-edit="' + esc(i.id) + '">Edit</button><button type="button" data-del="' + esc(i.id) + '">Delete</button>']);
    }));
  }

  $('invitationsTable').addEventListener('click', function (ev) {
    var id = ev.target.getAttribute('data-edit') || ev.target.getAttribute('data-del');
    var inv = id && state.invitations.find(function (i) { return i.id === id; });
    if (!inv) return;
    if (ev.target.hasAttribute('data-edit')) { openInvitationForm(inv); return; }
    if (!confirm('Delete invitation "' + inv.label + '"?')) return;
    api('DELETE', '/api/invitations/' + encodeURIComponent(id) + '?deviceId=' + encodeURIComponent(inv.deviceId) + '&studioId=' + encodeURIComponent(inv.studioId))
      .then(loadInvitations).catch(fail);
  });

  $('newInvitationBtn').addEventListener('click', function () { openInvitationForm(null); });

  function options(list, selected, empty) {
    return (empty !== undefined ? '<option value="">' + esc(empty) + '</option>' : '') + list.map(function (o) {
      return '<option value="' + esc(o.v) + '"' + (String(o.v) === String(selected == null ? '' : selected) ? ' selected' : '') + '>' + esc(o.t) + '</option>';
    }).join('');
  }
  function check(name, label, on) { return '<label class="check"><input type="checkbox" name="' + name + '"' + (on ? ' checked' : '') + '> ' + esc(label) + '</label>'; }
  function input(name, label, value, type) { return '<label>' + esc(label) + ' <input name="' + name + '" type="' + (type || 'text') + '" value="' + esc(value) + '"></label>'; }
  function select(name, label, opts) { return '<label>' + esc(label) + ' <select name="' + name + '">' + opts + '</select></label>'; }
  function timezones() {
    var zones = (Intl.supportedValuesOf && Intl.supportedValuesOf('timeZone')) || [];
    if (zones.indexOf('UTC') < 0) zones = ['UTC'].concat(zones);
    return zones.map(function (z) { return { v: z, t: z }; });
  }
  function templateOptions(list) { return list.filter(function (t) { return !t.hidden; }).map(function (t) { return { v: t.id, t: t.name || t.subject || t.id }; }); }
  function localNow(addHours) {
    var d = new Date(Date.now() + (addHours || 0) * 3600000);
    d.setMinutes(d.getMinutes() - d.getTimezoneOffset());
    return d.toISOString().substring(0, 16);
  }

  var INV_PRESET_FIELDS = ['label', 'description', 'videoSupport', 'dualAudio', 'dualAudioLabel1', 'dualAudioLabel2', 'talkback',
    'talkbackLabel', 'talkbackInterface', 'exclusiveLink', 'durationPreset', 'timezone', 'lang', 'emailTemplateId'];

  function openInvitationForm(inv) {
    var studios = visibleStudios();
    var isNew = !inv;
    inv = inv || {
      deviceId: studios.length ? studios[0].deviceId : '', studioId: studios.length ? studios[0].id : '', callInLines: [],
      validStart: localNow(0), validEnd: localNow(1), timezone: Intl.DateTimeFormat().resolvedOptions().timeZone || 'UTC',
      durationPreset: '1h', sendEmail: true, exclusiveLink: false
    };
    if (isNew && inv.studioId) {
      inv.invitationTemplateId = state.invDefaults[inv.studioId] || '';
      inv.emailTemplateId = state.emailDefaults[inv.studioId] || '';
    }
    var eo = inv.emailOverride || null;
    var deviceIds = studios.map(function (s) { return s.deviceId; }).filter(function (d, i, a) { return a.indexOf(d) === i; });
    var f = $('invitationForm');
    f.dataset.id = isNew ? '' : inv.id;
    f.innerHTML = '<h3>' + (isNew ? 'New invitation' : 'Edit invitation') + '</h3><div class="grid"><div>'
      + select('invitationTemplateId', 'Invitation template', options(templateOptions(state.invTemplates), inv.invitationTemplateId, '(none)'))
      + input('label', 'Label *', inv.label) + input('name', 'Guest name', inv.name) + input('email', 'Guest e-mail', inv.email, 'email')
      + '<label>Description <textarea name="description" rows="2">' + esc(inv.description) + '</textarea></label>'
      + select('deviceId', 'Device *', options(deviceIds.map(function (d) { return { v: d, t: deviceName(d) }; }), inv.deviceId))
      + select('zone', 'Zone', '') + select('studioId', 'Studio *', '')
      + '<fieldset><legend>Call-in lines</legend><div id="lineChecks"></div></fieldset>'
      + '</div><div>'
      + check('videoSupport', 'Video', inv.videoSupport) + check('dualAudio', 'Dual audio', inv.dualAudio) + check('talkback', 'Talkback', inv.talkback) + check('exclusiveLink', 'Exclusive link', inv.exclusiveLink)
      + input('dualAudioLabel1', 'Dual audio label 1', inv.dualAudioLabel1) + input('dualAudioLabel2', 'Dual audio label 2', inv.dualAudioLabel2)
      + input('talkbackLabel', 'Talkback label', inv.talkbackLabel)
      + select('talkbackInterface', 'Talkback interface', options([1, 2, 3, 4].map(function (n) { return { v: 'Talk ' + n, t: 'Talk ' + n }; }), inv.talkbackInterface || 'Talk 1'))
      + input('validStart', 'Valid from', inv.validStart, 'datetime-local')
      + select('durationPreset', 'Duration', options(Object.keys(DURATIONS).map(function (k) { return { v: k, t: DURATIONS[k] }; }), inv.durationPreset || ''))
      + input('validEnd', 'Valid until', inv.validEnd, 'datetime-local')
      + select('timezone', 'Time zone', options(timezones(), inv.timezone))
      + select('lang', 'Language', options(LANGS.map(function (l) { return { v: l, t: l || '(default)' }; }), inv.lang))
      + select('emailTemplateId', 'E-mail template', options(templateOptions(state.emailTemplates), inv.emailTemplateId, '(default)'))
      + check('sendEmail', 'Send e-mail', isNew ? inv.sendEmail !== false : false)
      + check('useOverride', 'Own e-mail text for this invitation', !!eo)
      + '</div></div>'
      + '<fieldset id="overrideBox"' + (eo ? '' : ' hidden') + '><legend>E-mail for this invitation</legend>' + emailContentFields(eo || {}) + '</fieldset>'
      + '<button type="submit">Save</button><button type="button" id="cancelInvitation">Cancel</button><p class="error" id="invitationError"></p>';
    f.hidden = false;
    $('invitationResult').hidden = true;
    wireEditor(f);

    var z = zoneOf(inv.studioId);
    fillZones(f, inv.deviceId, z);
    fillStudios(f, inv.studioId);
    fillLines(f, inv.callInLines || []);

    f.deviceId.onchange = function () { fillZones(f, f.deviceId.value, ''); fillStudios(f, ''); fillLines(f, []); };
    f.zone.onchange = function () { fillStudios(f, ''); fillLines(f, []); };
    f.studioId.onchange = function () {
      fillLines(f, []);
      if (!f.dataset.id) {
        f.invitationTemplateId.value = state.invDefaults[f.studioId.value] || '';
        f.emailTemplateId.value = state.emailDefaults[f.studioId.value] || '';
        applyPreset(f);
      }
    };
    f.invitationTemplateId.onchange = function () { applyPreset(f); };
    f.durationPreset.onchange = f.validStart.onchange = function () { applyDuration(f); };
    f.useOverride.onchange = function () { $('overrideBox').hidden = !f.useOverride.checked; };
    $('cancelInvitation').onclick = function () { f.hidden = true; };
    if (isNew) applyPreset(f);
  }

  function zoneOf(studioId) { var s = state.lookups.studios.find(function (x) { return x.id === studioId; }); return s ? (s.zoneId || '') : ''; }

  function fillZones(f, deviceId, selected) {
    var zoneIds = visibleStudios().filter(function (s) { return s.deviceId === deviceId && s.zoneId; }).map(function (s) { return s.zoneId; });
    var zones = state.lookups.zones.filter(function (z) { return zoneIds.indexOf(z.id) >= 0; });
    f.zone.innerHTML = options(zones.map(function (z) { return { v: z.id, t: z.name }; }), selected, '(all)');
  }

  function fillStudios(f, selected) {
    var list = visibleStudios().filter(function (s) { return s.deviceId === f.deviceId.value && (!f.zone.value || s.zoneId === f.zone.value); });
    f.studioId.innerHTML = options(list.map(function (s) { return { v: s.id, t: s.name }; }), selected);
  }

  function fillLines(f, checked) {
    var upper = checked.map(function (c) { return String(c).toUpperCase(); });
    var lines = state.lookups.callInLines.filter(function (l) { return l.studioId === f.studioId.value; });
    $('lineChecks').innerHTML = lines.length ? lines.map(function (l) {
      return '<label class="check"><input type="checkbox" name="line" value="' + esc(l.id) + '"' + (upper.indexOf(l.id.toUpperCase()) >= 0 ? ' checked' : '') + '> ' + esc(l.id + ' ' + l.label) + '</label>';
    }).join('') : '<span class="muted">no WebRTC call-in lines in this studio</span>';
  }

  function applyPreset(f) {
    var t = state.invTemplates.find(function (x) { return x.id === f.invitationTemplateId.value; });
    if (!t) return;
    INV_PRESET_FIELDS.forEach(function (k) {
      var el = f.elements[k];
      if (!el || t[k] === undefined || t[k] === null) return;
      if (el.type === 'checkbox') el.checked = !!t[k]; else el.value = t[k];
    });
    applyDuration(f);
  }

  function applyDuration(f) {
    var m = /^(\d+)([mhdw])$/.exec(f.durationPreset.value);
    if (!m || !f.validStart.value) return;
    var mins = +m[1] * { m: 1, h: 60, d: 1440, w: 10080 }[m[2]];
    var d = new Date(f.validStart.value);
    d.setMinutes(d.getMinutes() + mins - d.getTimezoneOffset());
    f.validEnd.value = d.toISOString().substring(0, 16);
  }

  function val(f, k) { var el = f.elements[k]; return el.type === 'checkbox' ? el.checked : (el.value === '' ? null : el.value); }

  $('invitationForm').addEventListener('submit', function (ev) {
    ev.preventDefault();
    var f = ev.target, id = f.dataset.id;
    var dto = {};
    ['name', 'email', 'label', 'description', 'deviceId', 'studioId', 'videoSupport', 'dualAudio', 'dualAudioLabel1', 'dualAudioLabel2',
      'talkback', 'talkbackLabel', 'talkbackInterface', 'exclusiveLink', 'validStart', 'validEnd', 'timezone', 'durationPreset',
      'emailTemplateId', 'invitationTemplateId', 'sendEmail', 'lang'].forEach(function (k) { dto[k] = val(f, k); });
    dto.callInLines = Array.prototype.filter.call(f.querySelectorAll('input[name=line]'), function (c) { return c.checked; }).map(function (c) { return c.value; });
    dto.emailOverride = f.useOverride.checked ? readEmailContent(f) : null;
    $('invitationError').textContent = '';
    api(id ? 'PUT' : 'POST', '/api/invitations' + (id ? '/' + encodeURIComponent(id) : ''), dto).then(function (saved) {
      f.hidden = true;
      showResult(saved);
      return loadInvitations();
    }).catch(function (e) { $('invitationError').textContent = e.message; });
  });

  function showResult(inv) {
    var r = $('invitationResult');
    var mail = inv.emailSent === true ? '<span class="ok">E-mail sent to ' + esc(inv.email) + '.</span>'
      : inv.emailSent === false ? '<span class="error">E-mail not sent: ' + esc(inv.emailError) + '</span>' : '<span class="muted">No e-mail sent.</span>';
    r.innerHTML = '<h3>Invitation "' + esc(inv.label) + '" saved</h3>'
      + (inv.link ? '<p>Link: <a href="' + esc(inv.link) + '" target="_blank" id="invitationLink">' + esc(inv.link) + '</a></p>'
        + '<img class="qr" alt="QR code" src="/api/invitations/qrcode?link=' + encodeURIComponent(inv.link) + '">' : '<p class="muted">No link (no public WebRTC base URL configured).</p>')
      + '<p>' + mail + '</p>';
    r.hidden = false;
  }

  // ---------- e-mail content (templates and per-invitation override) ----------
  function emailContentFields(c) {
    return input('subject', 'Subject', c.subject)
      + '<div class="toolbar">' + TOKENS.map(function (t) { return '<button type="button" data-token="' + t + '">' + t + '</button>'; }).join('')
      + '<button type="button" data-cmd="bold"><b>B</b></button><button type="button" data-cmd="italic"><i>I</i></button></div>'
      + '<div class="editor" contenteditable="true">' + stripRtl(c.body || '') + '</div>'
      + check('rtl', 'Right-to-left', (c.body || '').indexOf('data-dir-auto="1"') >= 0)
      + check('icsEnabled', 'Calendar file', c.icsEnabled !== false) + check('sigEnabled', 'Signature', !!c.sigEnabled) + check('hideSignature', 'Hide signature', !!c.hideSignature)
      + input('icsButtonLabel', 'Calendar button label', c.icsButtonLabel)
      + select('signatureId', 'Signature', options(templateOptions(state.signatures), c.signatureId, '(none)'))
      + select('fallbackLang', 'Fallback language', options(LANGS.map(function (l) { return { v: l, t: l || '(none)' }; }), c.fallbackLang));
  }

  function stripRtl(body) {
    var m = /^<div data-dir-auto="1" dir="rtl">([\s\S]*)<\/div>$/.exec(body);
    return m ? m[1] : body;
  }

  function readEmailContent(f) {
    var body = f.querySelector('.editor').innerHTML;
    if (f.elements.rtl.checked) body = '<div data-dir-auto="1" dir="rtl">' + body + '</div>';
    return {
      subject: val(f, 'subject'), body: body, icsEnabled: val(f, 'icsEnabled'), icsButtonLabel: val(f, 'icsButtonLabel'),
      sigEnabled: val(f, 'sigEnabled'), hideSignature: val(f, 'hideSignature'), signatureId: val(f, 'signatureId'), fallbackLang: val(f, 'fallbackLang')
    };
  }

  function wireEditor(f) {
    var ed = f.querySelector('.editor');
    if (!ed) return;
    f.querySelectorAll('.toolbar button').forEach(function (b) {
      b.onmousedown = function (ev) { ev.preventDefault(); };
      b.onclick = function () {
        ed.focus();
        var token = b.getAttribute('data-token');
        if (token) document.execCommand('insertHTML', false, '<span class="pill" contenteditable="false" data-token="{{' + token + '}}">' + token + '</span>&nbsp;');
        else document.execCommand(b.getAttribute('data-cmd'));
      };
    });
  }

  // ---------- invitation templates, e-mail templates, signatures ----------
  var LISTS = {
    invTemplates: { url: '/api/invitation-templates', cols: ['name', 'label', 'durationPreset', 'lang'] },
    emailTemplates: { url: '/api/email-templates', cols: ['name', 'subject', 'isDefault', 'isFallback', 'hidden'] },
    signatures: { url: '/api/email-signatures', cols: ['name', 'contact', 'studioId', 'hidden'] }
  };

  function renderList(kind) {
    var admin = isAdmin();
    table($(kind + 'Table'), LISTS[kind].cols.concat(['']), state[kind].map(function (t) {
      return row(LISTS[kind].cols.map(function (c) { return esc(t[c] === undefined ? '' : t[c]); }).concat([
        '<button type="button" data-open="' + esc(t.id) + '">' + (admin ? 'Edit' : 'View') + '</button>'
        + (admin ? '<button type="button" data-remove="' + esc(t.id) + '">Delete</button>' : '')]));
    }));
  }

  function formFields(kind, t) {
    var studioOpts = state.lookups.studios.map(function (s) { return { v: s.id, t: deviceName(s.deviceId) + ' / ' + s.name }; });
    if (kind === 'invTemplates') {
      return input('name', 'Template name', t.name) + check('hidden', 'Hidden', t.hidden)
        + input('label', 'Label', t.label) + input('description', 'Description', t.description)
        + check('videoSupport', 'Video', t.videoSupport) + check('dualAudio', 'Dual audio', t.dualAudio) + check('talkback', 'Talkback', t.talkback) + check('exclusiveLink', 'Exclusive link', t.exclusiveLink)
        + input('dualAudioLabel1', 'Dual audio label 1', t.dualAudioLabel1) + input('dualAudioLabel2', 'Dual audio label 2', t.dualAudioLabel2)
        + input('talkbackLabel', 'Talkback label', t.talkbackLabel) + input('talkbackInterface', 'Talkback interface', t.talkbackInterface)
        + select('durationPreset', 'Duration', options(Object.keys(DURATIONS).map(function (k) { return { v: k, t: DURATIONS[k] }; }), t.durationPreset || ''))
        + select('timezone', 'Time zone', options(timezones(), t.timezone, '(browser)'))
        + select('lang', 'Language', options(LANGS.map(function (l) { return { v: l, t: l || '(default)' }; }), t.lang))
        + select('emailTemplateId', 'E-mail template', options(templateOptions(state.emailTemplates), t.emailTemplateId, '(default)'));
    }
    if (kind === 'emailTemplates') {
      return input('name', 'Template name', t.name) + select('lang', 'Language', options(LANGS.map(function (l) { return { v: l, t: l || '(any)' }; }), t.lang))
        + check('isDefault', 'Default', t.isDefault) + check('isFallback', 'Fallback', t.isFallback) + check('hidden', 'Hidden', t.hidden)
        + emailContentFields(t);
    }
    return input('name', 'Name', t.name) + '<label>Contact <textarea name="contact" rows="2">' + esc(t.contact) + '</textarea></label>'
      + input('logoUrl', 'Logo (wwwroot path such as media/logo.png, or data: URL)', t.logoUrl)
      + input('textSize', 'Text size', t.textSize, 'number') + input('logoHeight', 'Logo height', t.logoHeight || 28, 'number')
      + check('divider', 'Divider', t.divider !== false) + check('hidden', 'Hidden', t.hidden)
      + select('studioId', 'Studio', options(studioOpts, t.studioId, '(none)'));
  }

  function readForm(kind, f, original) {
    var o = JSON.parse(JSON.stringify(original || {}));
    Array.prototype.forEach.call(f.elements, function (el) {
      if (!el.name || el.name === 'rtl' || el.closest('.toolbar')) return;
      o[el.name] = el.type === 'checkbox' ? el.checked : el.value === '' ? null : el.type === 'number' ? +el.value : el.value;
    });
    if (kind === 'emailTemplates') { var c = readEmailContent(f); Object.keys(c).forEach(function (k) { o[k] = c[k]; }); }
    if (kind === 'signatures') {
      var s = state.lookups.studios.find(function (x) { return x.id === o.studioId; });
      o.deviceId = s ? s.deviceId : null;
    }
    return o;
  }

  function openForm(kind, t) {
    var f = $(kind + 'Form'), admin = isAdmin();
    f.dataset.id = t ? t.id : '';
    f.innerHTML = '<h3>' + (t ? (admin ? 'Edit' : 'View') : 'New') + '</h3>' + formFields(kind, t || {})
      + (admin ? '<button type="submit">Save</button>' : '') + '<button type="button" class="close">Close</button><p class="error"></p>';
    if (!admin) Array.prototype.forEach.call(f.elements, function (el) { if (!el.classList.contains('close')) el.disabled = true; });
    var ed = f.querySelector('.editor');
    if (ed && !admin) ed.contentEditable = 'false';
    wireEditor(f);
    f.querySelector('.close').onclick = function () { f.hidden = true; };
    f.hidden = false;
  }

  Object.keys(LISTS).forEach(function (kind) {
    $(kind + 'Table').addEventListener('click', function (ev) {
      var openId = ev.target.getAttribute('data-open'), removeId = ev.target.getAttribute('data-remove');
      if (openId) openForm(kind, state[kind].find(function (t) { return t.id === openId; }));
      if (removeId && confirm('Delete?')) api('DELETE', LISTS[kind].url + '/' + encodeURIComponent(removeId)).then(loadTemplates).catch(fail);
    });
    document.querySelector('[data-new="' + kind + '"]').addEventListener('click', function () { openForm(kind, null); });
    $(kind + 'Form').addEventListener('submit', function (ev) {
      ev.preventDefault();
      var f = ev.target, id = f.dataset.id;
      var original = id ? state[kind].find(function (t) { return t.id === id; }) : null;
      api(id ? 'PUT' : 'POST', LISTS[kind].url + (id ? '/' + encodeURIComponent(id) : ''), readForm(kind, f, original))
        .then(function () { f.hidden = true; return loadTemplates(); })
        .catch(function (e) { f.querySelector('p.error').textContent = e.message; });
    });
  });

  // ---------- studio defaults ----------
  function renderDefaults() {
    var admin = isAdmin();
    table($('defaultsTable'), ['Device', 'Studio', 'Default invitation template', 'Default e-mail template'], state.lookups.studios.map(function (s) {
      var dis = admin ? '' : ' disabled';
      return row([esc(deviceName(s.deviceId)), esc(s.name),
        '<select data-studio="' + esc(s.id) + '" data-kind="invitation"' + dis + '>' + options(templateOptions(state.invTemplates), state.invDefaults[s.id], '(none)') + '</select>',
        '<select data-studio="' + esc(s.id) + '" data-kind="email"' + dis + '>' + options(templateOptions(state.emailTemplates), state.emailDefaults[s.id], '(none)') + '</select>']);
    }));
  }

  $('defaultsTable').addEventListener('change', function (ev) {
    var sel = ev.target, studioId = sel.getAttribute('data-studio');
    if (!studioId) return;
    api('PUT', '/api/studio-' + sel.getAttribute('data-kind') + '-defaults/' + encodeURIComponent(studioId), { templateId: sel.value })
      .then(loadTemplates).catch(fail);
  });

  // ---------- live updates ----------
  function startHub() {
    if (state.hub || !window.signalR) return;
    var hub = new signalR.HubConnectionBuilder().withUrl('invitationsHub').withAutomaticReconnect().build();
    ['InvitationsReload', 'InvitationCreated', 'InvitationUpdated', 'InvitationDeleted'].forEach(function (ev) {
      hub.on(ev, function () { loadInvitations().catch(fail); });
    });
    ['InvitationTemplateSaved', 'InvitationTemplateDeleted', 'EmailTemplateSaved', 'EmailTemplateDeleted', 'EmailSignatureSaved',
      'EmailSignatureDeleted', 'StudioEmailDefaultChanged', 'StudioInvitationDefaultChanged'].forEach(function (ev) {
      hub.on(ev, function () { loadTemplates().catch(fail); });
    });
    hub.onreconnected(function () { loadAll(); });
    hub.start().catch(function (e) { setStatus('Live updates unavailable: ' + e.message); });
    state.hub = hub;
  }

  function stopHub() {
    if (state.hub) { state.hub.stop(); state.hub = null; }
  }

  if (window.browserSupported !== false) checkSession();
})();
