// Dashboard: shows what the server pushes over the NotificationHub and opens the call-statistics and
// device-info dialogs through the page handlers of /Index.
(function () {
    "use strict";

    var root = document.getElementById("dashboard");
    var dialog = document.getElementById("dashboard-dialog");
    var dialogContent = document.getElementById("dashboard-dialog-content");
    var toolNames = ["Microsoft Teams", "WebRTC", "WhatsApp"];
    var devices = {};
    var clients = {};
    var clientStats = {};
    var statsSubscribed = false;

    function el(tag, text) {
        var e = document.createElement(tag);
        if (text !== undefined && text !== null) e.textContent = text;
        return e;
    }

    function row(cells) {
        var tr = el("tr");
        cells.forEach(function (c) {
            var td = el("td");
            if (c instanceof Node) td.appendChild(c); else td.textContent = c === undefined || c === null ? "" : c;
            tr.appendChild(td);
        });
        return tr;
    }

    function fill(tbody, rows, emptyText, columns) {
        tbody.replaceChildren();
        if (rows.length === 0) {
            var td = el("td", emptyText);
            td.colSpan = columns;
            var tr = el("tr");
            tr.appendChild(td);
            tbody.appendChild(tr);
            return;
        }
        rows.forEach(function (r) { tbody.appendChild(r); });
    }

    function formatRate(bitsPerSecond) {
        if (bitsPerSecond >= 1000000) return (bitsPerSecond / 1000000).toFixed(2) + " Mbit/s";
        if (bitsPerSecond >= 1000) return (bitsPerSecond / 1000).toFixed(1) + " kbit/s";
        return bitsPerSecond + " bit/s";
    }

    function button(text, onClick) {
        var b = el("button", text);
        b.type = "button";
        b.addEventListener("click", onClick);
        return b;
    }

    function openDialog(url, onLoaded) {
        fetch(url, { credentials: "same-origin" })
            .then(function (response) { return response.text(); })
            .then(function (html) {
                dialogContent.innerHTML = html;
                if (!dialog.open) dialog.showModal();
                if (onLoaded) onLoaded();
            });
    }

    function openCallStats(deviceName, accountIndex) {
        var url = root.dataset.callStatsUrl + "&deviceName=" + encodeURIComponent(deviceName) + "&accountIndex=" + accountIndex;
        openDialog(url, function () {
            connection.invoke("SubscribeCallStatistics", deviceName, accountIndex);
            statsSubscribed = true;
        });
    }

    function openDeviceInfo(hybridDeviceId) {
        openDialog(root.dataset.deviceInfoUrl + "&hybridDeviceId=" + encodeURIComponent(hybridDeviceId));
    }

    dialog.addEventListener("close", function () {
        if (statsSubscribed) {
            connection.invoke("UnsubscribeCallStatistics");
            statsSubscribed = false;
        }
        dialogContent.replaceChildren();
    });

    function fillStats(tableId, stats) {
        var table = document.getElementById(tableId);
        if (!table) return;
        table.replaceChildren();
        if (!stats) {
            table.appendChild(row(["No statistics"]));
            return;
        }
        addStats(table, stats, "");
    }

    // Nested figures (inboundStats, networkStats …) get rows of their own, named by their path.
    function addStats(table, stats, prefix) {
        Object.keys(stats).forEach(function (key) {
            var value = stats[key];
            if (value !== null && typeof value === "object") return addStats(table, value, prefix + key + ".");
            if (/BitRate/i.test(key)) value = formatRate(value);
            table.appendChild(row([prefix + key, value]));
        });
    }

    function renderDevices() {
        var rows = Object.keys(devices).sort().map(function (name) {
            var d = devices[name];
            var studios = d.studioInfos || [];
            var lines = studios.reduce(function (sum, s) { return sum + (s.accounts || []).length; }, 0);
            return row([
                d.deviceName,
                d.deviceInfos ? d.deviceInfos.displayName : "",
                studios.length,
                lines,
                button("Info", function () { openDeviceInfo(d.hybridDeviceId); })
            ]);
        });
        fill(document.getElementById("devices"), rows, "No hybrid devices", 5);
    }

    function renderClients() {
        var rows = Object.keys(clients).map(function (id) {
            var c = clients[id];
            var stats = clientStats[id] || {};
            var streams = Object.keys(stats).map(function (line) {
                var s = stats[line], v = (s.stats || {}).outboundVideoStats || {};
                return "Line " + line + ": " + (s.isRxStreamBlocked ? "blocked" : s.isRxStreamReserved ? "reserved" : "open")
                    + " (" + formatRate(Math.round(v.bytesSentInBitsPerSecond || 0)) + ", " + (v.frameWidth || 0) + "x" + (v.frameHeight || 0)
                    + ", " + Math.round(v.framesPerSecond || 0) + " fps)";
            }).join(", ");
            return row([c.clientName, c.deviceName, (c.registeredLines || []).join(", "), streams]);
        });
        fill(document.getElementById("hybrid-clients"), rows, "No hybrid clients connected", 4);
    }

    var connection = new signalR.HubConnectionBuilder()
        .withUrl("/notificationHub")
        .withAutomaticReconnect()
        .build();

    connection.on("DataRateUpdate", function (rates) {
        Object.keys(rates).forEach(function (key) {
            var cell = document.getElementById("rate-" + key);
            if (cell) cell.textContent = formatRate(rates[key]);
        });
    });

    connection.on("CallInfosUpdate", function (calls) {
        var rows = (calls || []).map(function (c) {
            return row([
                c.hybridDeviceName,
                c.studio,
                c.accountIndex,
                toolNames[c.tool] || c.tool,
                c.displayName + (c.city ? " (" + c.city + ")" : ""),
                c.isNdiStreamingActive ? "on" : "off",
                button("Statistics", function () { openCallStats(c.hybridDeviceName, c.accountIndex); })
            ]);
        });
        fill(document.getElementById("calls"), rows, "No active calls", 7);
    });

    connection.on("CallStatsUpdate", function (deviceName, accountIndex, audioStats, videoStats) {
        var stats = document.getElementById("call-stats");
        if (!stats || stats.dataset.deviceName !== deviceName || Number(stats.dataset.accountIndex) !== accountIndex) return;
        fillStats("call-stats-audio", audioStats);
        fillStats("call-stats-video", videoStats);
    });

    connection.on("PbxSettingsUpdated", function (isConnected, ip, port) {
        document.getElementById("pbx-state").textContent = isConnected ? "connected to " + ip + ":" + port : "not connected";
    });

    connection.on("SetHybridDevices", function (deviceInfos) {
        devices = {};
        (deviceInfos || []).forEach(function (d) { devices[d.deviceName] = d; });
        renderDevices();
    });

    connection.on("HybridDeviceUpdated", function (deviceInfo) {
        devices[deviceInfo.deviceName] = deviceInfo;
        renderDevices();
    });

    connection.on("HybridDeviceRemoved", function (deviceName) {
        delete devices[deviceName];
        renderDevices();
    });

    // Studio and line changes arrive as parts of a device: ask for the whole list again.
    ["HybridStudioUpdated", "HybridAccountUpdated", "HybridAccountRemoved"].forEach(function (name) {
        connection.on(name, function () { connection.invoke("GetHybridDevices"); });
    });

    connection.on("HybridClientConnected", function (clientInfo) {
        clients[clientInfo.connectionId] = clientInfo;
        renderClients();
    });

    connection.on("HybridClientUpdated", function (clientInfo) {
        clients[clientInfo.connectionId] = clientInfo;
        renderClients();
    });

    connection.on("HybridClientDisconnected", function (connectionId) {
        delete clients[connectionId];
        delete clientStats[connectionId];
        renderClients();
    });

    // Every tick brings the list of all lines with a connection.
    connection.on("HybridClientConnectionStats", function (statsList) {
        clientStats = {};
        (statsList || []).forEach(function (stats) {
            clientStats[stats.connectionId] = clientStats[stats.connectionId] || {};
            clientStats[stats.connectionId][stats.lineIndex] = stats;
        });
        renderClients();
    });

    function setHubState(text) {
        document.getElementById("hub-state").textContent = text;
    }

    connection.onreconnecting(function () { setHubState("reconnecting…"); });
    connection.onreconnected(function () {
        setHubState("connected");
        connection.invoke("GetHybridDevices");
    });
    connection.onclose(function () { setHubState("disconnected"); });

    connection.start()
        .then(function () {
            setHubState("connected");
            return connection.invoke("GetHybridDevices");
        })
        .catch(function (err) { setHubState("error: " + err); });

    window.dashboard = { openCallStats: openCallStats, openDeviceInfo: openDeviceInfo };
})();
