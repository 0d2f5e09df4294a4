// Browser side of AppService and the layout: window size, clipboard and files.
window.priveRex = {
    watchWindowSize: function (dotNetRef) {
        const report = () => dotNetRef.invokeMethodAsync('WindowResized', window.innerWidth, window.innerHeight);
        window.addEventListener('resize', report);
        report();
    },
    copyText: function (text) {
        return navigator.clipboard.writeText(text);
    },
    saveFile: function (fileName, base64) {
        const link = document.createElement('a');
        link.href = 'data:application/octet-stream;base64,' + base64;
        link.download = fileName;
        link.click();
    },
    openFile: function (accept) {
        return new Promise(resolve => {
            const input = document.createElement('input');
            input.type = 'file';
            input.accept = accept;
            input.onchange = async () => resolve(input.files.length ? new Uint8Array(await input.files[0].arrayBuffer()) : null);
            input.oncancel = () => resolve(null);
            input.click();
        });
    }
};
