// WebRTC guest page (Views/WebRtc/Index): joins the call of the link over the WebRtcHub, answers the server's
// SDP offer with the browser's RTCPeerConnection, exchanges ICE candidates and shows the call's state.
"use strict";

const webRtcTexts = {
    en: {
        connecting: "Connecting...",
        ringing: "Calling the studio...",
        startFailed: "The call could not be started.",
        WebRtcNotAvailable: "The WebRTC service is not available at the moment.",
        IncorrectLinkFormat: "This link is not valid.",
        CallAlreadyActive: "A call with this link is already active.",
        LinkNotFound: "This link was not found.",
        UnableToStartCall: "The call could not be started.",
        NoPbxClientAvailable: "No studio line is free at the moment. Please try again later."
    },
    de: {
        connecting: "Verbindung wird hergestellt...",
        ringing: "Das Studio wird angerufen...",
        startFailed: "Der Anruf konnte nicht gestartet werden.",
        WebRtcNotAvailable: "Der WebRTC-Dienst ist zurzeit nicht verfügbar.",
        IncorrectLinkFormat: "Dieser Link ist ungültig.",
        CallAlreadyActive: "Mit diesem Link ist bereits ein Anruf aktiv.",
        LinkNotFound: "Dieser Link wurde nicht gefunden.",
        UnableToStartCall: "Der Anruf konnte nicht gestartet werden.",
        NoPbxClientAvailable: "Zurzeit ist keine Studioleitung frei. Bitte versuchen Sie es später erneut."
    }
};

// Names of WebRtcHangUpReason (BravoTo.WebHost.Models) by value.
const hangUpReasons = ["None", "WebRtcNotAvailable", "IncorrectLinkFormat", "CallAlreadyActive", "LinkNotFound", "UnableToStartCall", "NoPbxClientAvailable"];

const state = {
    hub: null,
    pc: null,
    localStream: null,
    pendingCandidates: [],
    audioOptions: null,
    outputDeviceId: "",
    mediaReady: false,
    inCall: false,
    connected: false,
    micMuted: false,
    talkbackActive: false
};

const page = document.querySelector(".main");
if (page) {
    initPage();
}

function initPage() {
    state.linkId = new URLSearchParams(window.location.search).get("id");
    state.videoEnabled = page.dataset.enablevideo === "True";
    state.talkbackEnabled = page.dataset.talkbackstaticenabled === "True";
    if (!("setSinkId" in HTMLMediaElement.prototype)) {
        show(el("LandingPageAudioOutDeviceSection"), false);
        show(el("AudioOutDeviceSection"), false);
    }
    loadMediaDevices();
    connectToServer();
}

// ---- helpers ----

function el(id) {
    return document.getElementById(id);
}

function show(element, visible) {
    if (element) {
        element.classList.toggle("d-none", !visible);
    }
}

function text(key) {
    const texts = document.documentElement.lang === "de" ? webRtcTexts.de : webRtcTexts.en;
    return texts[key] || key;
}

function selectedValue(id) {
    const select = el(id);
    return select ? select.value : "";
}

function isChecked(id) {
    const input = el(id);
    return input ? input.checked : false;
}

function showAlert(message) {
    const container = el("AlertContainer");
    container.innerHTML = "";
    const alert = document.createElement("div");
    alert.className = "alert alert-danger";
    alert.setAttribute("role", "alert");
    alert.textContent = message;
    container.appendChild(alert);
}

function clearAlert() {
    el("AlertContainer").innerHTML = "";
}

function showPage(name) {
    show(document.querySelector(".landing-page"), name === "landing");
    show(document.querySelector(".calling-page"), name === "calling");
    show(document.querySelector(".call-ended-page"), name === "ended");
}

function invokeHub(method, ...args) {
    if (state.hub && state.hub.state === signalR.HubConnectionState.Connected) {
        return state.hub.invoke(method, ...args).catch(error => console.warn(method + " failed", error));
    }
    return Promise.resolve();
}

// ---- media devices ----

async function loadMediaDevices() {
    try {
        const stream = await requestMediaAccess();
        stream.getTracks().forEach(track => track.stop());
        await fillDeviceSelects();
        state.mediaReady = true;
        show(el("LandingPageMediaDevices"), true);
    } catch (error) {
        console.warn("No media access", error);
        show(document.querySelector(".no-media-access-error"), true);
    }
    show(el("LandingPageMediaDevicesLoadingText"), false);
    updateJoinButton();
}

async function requestMediaAccess() {
    if (state.videoEnabled) {
        try {
            return await navigator.mediaDevices.getUserMedia({ audio: true, video: true });
        } catch (error) {
            console.warn("No camera access, audio only", error);
        }
    }
    return await navigator.mediaDevices.getUserMedia({ audio: true });
}

async function fillDeviceSelects() {
    const devices = await navigator.mediaDevices.enumerateDevices();
    fillDeviceSelect(".audio-input-devices", devices, "audioinput");
    fillDeviceSelect(".video-input-devices", devices, "videoinput");
    fillDeviceSelect(".audio-output-devices", devices, "audiooutput");
}

function fillDeviceSelect(selector, devices, kind) {
    document.querySelectorAll(selector).forEach(select => {
        const selected = select.value;
        select.innerHTML = "";
        devices.filter(device => device.kind === kind).forEach((device, index) => {
            select.add(new Option(device.label || kind + " " + (index + 1), device.deviceId));
        });
        if (Array.from(select.options).some(option => option.value === selected)) {
            select.value = selected;
        }
    });
}

function readAudioOptions(headsetId, noiseSuppressionId, agcId) {
    const defaults = el("PreCallAudioSettings").dataset;
    return {
        useHeadset: isChecked(headsetId),
        noiseSuppression: el(noiseSuppressionId) ? el(noiseSuppressionId).checked : defaults.defaultnoisesupp === "True",
        autoGainControl: el(agcId) ? el(agcId).checked : defaults.defaultagc === "True"
    };
}

// videoDeviceId: null for no video, "" for the default camera.
function getLocalStream(audioDeviceId, videoDeviceId, options) {
    const audio = {
        echoCancellation: !options.useHeadset,
        noiseSuppression: options.noiseSuppression,
        autoGainControl: options.autoGainControl
    };
    if (audioDeviceId) {
        audio.deviceId = { exact: audioDeviceId };
    }
    let video = false;
    if (videoDeviceId !== null) {
        video = videoDeviceId ? { deviceId: { exact: videoDeviceId } } : true;
    }
    return navigator.mediaDevices.getUserMedia({ audio: audio, video: video });
}

function setOutputDevice(deviceId) {
    state.outputDeviceId = deviceId;
    if (!deviceId) {
        return;
    }
    ["RemoteAudio", "RemoteVideo"].forEach(id => {
        const media = el(id);
        if (media && media.setSinkId) {
            media.setSinkId(deviceId).catch(error => console.warn("Speaker not set", error));
        }
    });
}

async function LandingPageAudioInputDeviceChanged() {
    try {
        const stream = await getLocalStream(selectedValue("LandingPageAudioInputDevices"), null, readAudioOptions("UseHeadset", "ReduceBackgroundNoise", "UseAGC"));
        stream.getTracks().forEach(track => track.stop());
        show(document.querySelector(".no-media-access-error"), false);
    } catch (error) {
        console.warn("Microphone not usable", error);
        show(document.querySelector(".no-media-access-error"), true);
    }
}

function LandingPageAudioOutputDeviceChanged() {
    setOutputDevice(selectedValue("LandingPageAudioOutputDevices"));
}

async function openInputDevicesDialog() {
    try {
        await fillDeviceSelects();
    } catch (error) {
        console.warn("Devices not listed", error);
    }
    const audioTrack = state.localStream ? state.localStream.getAudioTracks()[0] : null;
    const videoTrack = state.localStream ? state.localStream.getVideoTracks()[0] : null;
    if (audioTrack && audioTrack.getSettings().deviceId) {
        el("AudioInputDevices").value = audioTrack.getSettings().deviceId;
    }
    if (videoTrack && el("VideoInputDevices") && videoTrack.getSettings().deviceId) {
        el("VideoInputDevices").value = videoTrack.getSettings().deviceId;
    }
    if (state.outputDeviceId) {
        el("AudioOutputDevices").value = state.outputDeviceId;
    }
    const options = state.audioOptions || readAudioOptions("UseHeadset", "ReduceBackgroundNoise", "UseAGC");
    el("ActiveCallUseHeadset").checked = options.useHeadset;
    if (el("ActiveCallReduceBackgroundNoise")) {
        el("ActiveCallReduceBackgroundNoise").checked = options.noiseSuppression;
    }
    if (el("ActiveCallUseAGC")) {
        el("ActiveCallUseAGC").checked = options.autoGainControl;
    }
}

async function applyMediaDevices() {
    const button = document.querySelector(".btn-save-input-devices");
    button.classList.add("busy");
    button.disabled = true;
    try {
        const options = readAudioOptions("ActiveCallUseHeadset", "ActiveCallReduceBackgroundNoise", "ActiveCallUseAGC");
        if (state.localStream) {
            const hasVideo = state.localStream.getVideoTracks().length > 0;
            const stream = await getLocalStream(selectedValue("AudioInputDevices"), hasVideo ? selectedValue("VideoInputDevices") : null, options);
            await replaceLocalStream(stream);
        }
        state.audioOptions = options;
        setOutputDevice(selectedValue("AudioOutputDevices"));
        bootstrap.Modal.getOrCreateInstance(el("CallSettingsDialog")).hide();
    } catch (error) {
        console.warn("Devices not applied", error);
    }
    button.classList.remove("busy");
    button.disabled = false;
}

async function replaceLocalStream(stream) {
    const oldStream = state.localStream;
    const oldVideo = oldStream.getVideoTracks()[0];
    stream.getAudioTracks().forEach(track => track.enabled = !state.micMuted);
    stream.getVideoTracks().forEach(track => track.enabled = oldVideo ? oldVideo.enabled : true);
    if (state.pc) {
        for (const sender of state.pc.getSenders()) {
            const track = sender.track ? stream.getTracks().find(t => t.kind === sender.track.kind) : null;
            if (track) {
                await sender.replaceTrack(track);
            }
        }
    }
    state.localStream = stream;
    el("LocalVideo").srcObject = stream;
    oldStream.getTracks().forEach(track => track.stop());
}

// ---- server connection ----

function connectToServer() {
    show(el("ConnectToServerLabel"), true);
    show(el("ReconnectToServer"), false);

    const hub = new signalR.HubConnectionBuilder().withUrl(document.body.dataset.hubUrl || "/webRtcHub").build();
    hub.on("CallCreated", onCallCreated);
    hub.on("Description", onDescription);
    hub.on("IceCandidate", onIceCandidate);
    hub.on("Connected", onConnected);
    hub.on("OnAirStateChanged", onOnAirStateChanged);
    hub.on("HangUp", onHangUp);
    hub.onclose(() => onServerConnectionLost(hub));
    state.hub = hub;

    hub.start().then(() => {
        show(el("ConnectToServerLabel"), false);
        updateJoinButton();
    }).catch(error => {
        console.warn("No server connection", error);
        onServerConnectionLost(hub);
    });
}

function reconnectToServer() {
    connectToServer();
}

function onServerConnectionLost(hub) {
    if (hub !== state.hub) {
        return;
    }
    if (state.inCall) {
        endCallLocally();
        showPage("landing");
    }
    show(el("ConnectToServerLabel"), false);
    show(el("ReconnectToServer"), true);
    updateJoinButton();
}

function updateJoinButton() {
    const connected = state.hub && state.hub.state === signalR.HubConnectionState.Connected;
    show(el("BtnJoin"), connected && state.mediaReady && !state.inCall);
}

// ---- call ----

async function joinCall() {
    const button = el("BtnJoin");
    if (state.inCall || button.classList.contains("busy")) {
        return;
    }
    button.classList.add("busy");
    button.disabled = true;
    clearAlert();

    const options = readAudioOptions("UseHeadset", "ReduceBackgroundNoise", "UseAGC");
    const cameras = el("LandingPageVideoInputDevices");
    const withVideo = state.videoEnabled && isChecked("JoinWithVideoSwitch") && cameras !== null && cameras.options.length > 0;
    try {
        state.localStream = await getLocalStream(selectedValue("LandingPageAudioInputDevices"), withVideo ? selectedValue("LandingPageVideoInputDevices") : null, options);
    } catch (error) {
        console.warn("No media access", error);
        show(document.querySelector(".no-media-access-error"), true);
        button.classList.remove("busy");
        button.disabled = false;
        return;
    }

    state.audioOptions = options;
    state.inCall = true;
    state.connected = false;
    setOutputDevice(selectedValue("LandingPageAudioOutputDevices"));
    el("LocalVideo").srcObject = state.localStream;
    document.querySelector(".btn-camera-mute")?.toggleAttribute("disabled", !withVideo);
    document.querySelector(".calling-label").textContent = text("connecting");
    show(document.querySelector(".calling-container"), true);
    show(document.querySelector(".call-container"), false);
    show(el("TalkbackGroup"), false);
    showPage("calling");
    updateJoinButton();

    try {
        await state.hub.invoke("JoinCall", state.linkId, navigator.userAgent);
    } catch (error) {
        console.warn("JoinCall failed", error);
        endCallLocally();
        showPage("landing");
        showAlert(text("startFailed"));
    }
    button.classList.remove("busy");
    button.disabled = false;
}

function endCall() {
    invokeHub("EndCall");
    endCallLocally();
    showCallEnded();
}

function showCallEnded() {
    showPage("ended");
    setTimeout(() => {
        if (!state.inCall) {
            showPage("landing");
        }
    }, 3000);
}

function endCallLocally() {
    state.inCall = false;
    state.connected = false;
    if (state.pc) {
        state.pc.close();
        state.pc = null;
    }
    state.pendingCandidates = [];
    if (state.localStream) {
        state.localStream.getTracks().forEach(track => track.stop());
        state.localStream = null;
    }
    ["RemoteAudio", "RemoteVideo", "LocalVideo"].forEach(id => el(id).srcObject = null);

    state.micMuted = false;
    updateMuteButtons();
    state.talkbackActive = false;
    updateTalkbackState();
    onOnAirStateChanged(false);
    const firstChannel = document.querySelector(".dual-channel-audio-btn");
    if (firstChannel) {
        markDualAudioChannel(firstChannel);
    }
    updateJoinButton();
}

function createPeerConnection() {
    const pc = new RTCPeerConnection();
    pc.onicecandidate = event => {
        if (event.candidate && event.candidate.candidate) {
            invokeHub("AddIceCandidate", {
                candidate: event.candidate.candidate,
                sdpMid: event.candidate.sdpMid,
                sdpMLineIndex: event.candidate.sdpMLineIndex || 0,
                usernameFragment: event.candidate.usernameFragment
            });
        }
    };
    pc.ontrack = event => {
        const media = event.track.kind === "video" ? el("RemoteVideo") : el("RemoteAudio");
        media.srcObject = new MediaStream([event.track]);
    };
    pc.onconnectionstatechange = () => {
        if (pc === state.pc && pc.connectionState === "failed") {
            endCall();
        }
    };
    state.pc = pc;
}

function onCallCreated() {
    if (state.inCall) {
        document.querySelector(".calling-label").textContent = text("ringing");
    }
}

async function onDescription(description) {
    if (!state.inCall) {
        return;
    }
    try {
        if (!state.pc) {
            createPeerConnection();
        }
        const pc = state.pc;
        await pc.setRemoteDescription(description);
        for (const candidate of state.pendingCandidates.splice(0)) {
            await pc.addIceCandidate(candidate);
        }
        if (description.type === "offer") {
            const sentTracks = pc.getSenders().map(sender => sender.track);
            state.localStream.getTracks().filter(track => !sentTracks.includes(track)).forEach(track => pc.addTrack(track, state.localStream));
            const answer = await pc.createAnswer();
            await pc.setLocalDescription(answer);
            await invokeHub("SetDescription", answer.type, answer.sdp);
        }
    } catch (error) {
        console.error("Session description failed", error);
        endCall();
    }
}

async function onIceCandidate(candidate) {
    if (!state.inCall) {
        return;
    }
    if (!state.pc || !state.pc.remoteDescription) {
        state.pendingCandidates.push(candidate);
        return;
    }
    try {
        await state.pc.addIceCandidate(candidate);
    } catch (error) {
        console.warn("ICE candidate not added", error);
    }
}

function onConnected() {
    if (!state.inCall) {
        return;
    }
    state.connected = true;
    show(document.querySelector(".calling-container"), false);
    show(document.querySelector(".call-container"), true);
    show(el("TalkbackGroup"), state.talkbackEnabled);
    show(el("TalkbackBtn"), state.talkbackEnabled);
}

function onOnAirStateChanged(onAir) {
    el("OnAirState").classList.toggle("onair", onAir === true);
}

function onHangUp(reason) {
    const name = typeof reason === "number" ? hangUpReasons[reason] : reason;
    if (!state.inCall && name === "None") {
        return;
    }
    endCallLocally();
    if (!name || name === "None") {
        showCallEnded();
    } else {
        showPage("landing");
        showAlert(text(name));
    }
}

// ---- in-call controls ----

function toggleMuteMicrophone() {
    state.micMuted = !state.micMuted;
    if (state.localStream) {
        state.localStream.getAudioTracks().forEach(track => track.enabled = !state.micMuted);
    }
    updateMuteButtons();
}

function toggleMuteCamera() {
    const track = state.localStream ? state.localStream.getVideoTracks()[0] : null;
    if (track) {
        track.enabled = !track.enabled;
    }
    updateMuteButtons();
}

function updateMuteButtons() {
    const micButton = document.querySelector(".btn-microphone-mute");
    micButton.classList.toggle("btn-danger", state.micMuted);
    micButton.classList.toggle("btn-secondary", !state.micMuted);

    const cameraButton = document.querySelector(".btn-camera-mute");
    if (cameraButton) {
        const track = state.localStream ? state.localStream.getVideoTracks()[0] : null;
        const cameraOff = track ? !track.enabled : false;
        cameraButton.classList.toggle("btn-danger", cameraOff);
        cameraButton.classList.toggle("btn-secondary", !cameraOff);
    }
}

function setDualAudioChannelIndex(button) {
    markDualAudioChannel(button);
    invokeHub("SetDualChannelIndex", parseInt(button.dataset.channelindex, 10));
}

function markDualAudioChannel(button) {
    document.querySelectorAll(".dual-channel-audio-btn").forEach(channelButton => {
        channelButton.classList.toggle("btn-danger", channelButton === button);
        channelButton.classList.toggle("btn-secondary", channelButton !== button);
    });
}

function setTalkbackIndex(button) {
    state.talkbackActive = !state.talkbackActive;
    updateTalkbackState();
    invokeHub("SetTalkback", state.talkbackActive ? parseInt(button.dataset.talkbackindex, 10) : 0);
}

function setTalkbackSliderValue(slider) {
    invokeHub("SetTalkbackSlider", parseInt(slider.value, 10));
}

function updateTalkbackState() {
    el("TalkbackBtn").classList.toggle("active", state.talkbackActive);
    show(el("TalkbackPendingState"), state.talkbackActive);
    show(el("TalkbackSection"), state.talkbackActive);
}
