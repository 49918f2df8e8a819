// Browser support check: the UI needs fetch, promises and the template element; without them it shows a notice.
window.browserSupported = typeof window.fetch === 'function' && typeof window.Promise === 'function'
  && 'content' in document.createElement('template') && typeof window.signalR === 'object';
if (!window.browserSupported) {
  document.addEventListener('DOMContentLoaded', function () { document.getElementById('unsupported').hidden = false; });
}
