// Shows the run state as the page icon: one of the host's favicon.ico, standbyiicon.ico, runicon.ico, erroricon.ico.
export function setLogo(fileName) {
    document.querySelector("link[rel='icon']").href = fileName;
}
