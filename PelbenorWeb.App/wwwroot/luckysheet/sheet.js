// Loader of the spreadsheet pages (sequence/, correction/): luckysheet from lib/, a button above the
// sheet, and the table that the parent page posts, cells by column position. A page calls
// sheet(name, zh, labels, read, back): read(data) gives a posted table as { names, rows, widths, cell }
// (nothing for another message), cell(v, r) being the shown cell of value v in sheet row r; the button
// (labels: Chinese, English) posts back(rows), the sheet's rows below the names cut to their count.
function sheet(name, zh, labels, read, back) {
    for (const href of ['plugins/css/pluginsCss.css', 'plugins/plugins.css', 'css/luckysheet.css', 'assets/iconfont/iconfont.css'])
        document.head.append(Object.assign(document.createElement('link'), { rel: 'stylesheet', href: '../lib/' + href }));
    document.body.style.margin = 0;
    document.body.insertAdjacentHTML('afterbegin', '<div style="height: 36px; padding: 4px"><button disabled></button></div>'
        + '<div id="luckysheet" style="position: absolute; top: 40px; bottom: 0; width: 100%"></div>');
    const button = document.querySelector('button');
    button.textContent = zh ? labels[0] : labels[1];
    let count = 0;
    const load = src => new Promise(resolve => document.head.append(Object.assign(document.createElement('script'), { src: '../lib/' + src, async: false, onload: resolve })));
    load('plugins/js/plugin.js');
    load('luckysheet.umd.js').then(() => window.addEventListener('message', e => {
        const t = e.data && read(e.data);
        if (!t) return;
        count = t.names.length;
        const celldata = t.names.map((n, c) => ({ r: 0, c, v: { ...t.cell(n, 0), bl: 1 } }));
        t.rows.forEach((row, r) => row.forEach((v, c) => celldata.push({ r: r + 1, c, v: { ...t.cell(v, r + 1), bl: 0 } })));
        const columnlen = {}, colhidden = {};
        t.widths.forEach((col, c) => {
            if (col.width > 0) columnlen[c] = col.width;
            if (!col.visible || !col.defaultVisible) colhidden[c] = 0;
        });
        luckysheet.create({
            container: 'luckysheet', lang: zh ? 'zh' : 'en', showinfobar: false, showsheetbar: false,
            data: [{ name, index: 0, status: 1, order: 0, celldata, config: { columnlen, colhidden }, frozen: { type: 'row' } }]
        });
        button.disabled = false;
    }));
    button.onclick = () => window.parent.postMessage(back(luckysheet.getSheetData().slice(1).map(row => row.slice(0, count))), '*');
}
