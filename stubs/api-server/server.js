// Stand-in for the program's back end (AppSettings.ApiUrl): notifications, share-by-email, user data,
// the distribution feed and the AI query tools. Plain Node.js, no packages; listens on 127.0.0.1:$PORT.
// User data answers unpaid; only PUT /test/userdata, which tests alone call, sets it otherwise.
// E-mails are not sent: each accepted share lands in the outbox, which GET /test/outbox lists.
const http = require('http');
const fs = require('fs');
const path = require('path');

const port = Number(process.env.PORT || 5081);
const readData = name => JSON.parse(fs.readFileSync(path.join(__dirname, name), 'utf8'));
const unpaid = { hasSubscription: false, permissions: [] };
let userData = unpaid;
const outbox = [];

function send(res, status, body) {
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(body === undefined ? '' : JSON.stringify(body));
}

function readBody(req) {
    return new Promise(resolve => {
        let text = '';
        req.on('data', chunk => text += chunk);
        req.on('end', () => resolve(text ? JSON.parse(text) : {}));
    });
}

const routes = {
    'GET /main/GetNotifications': () => [200, readData('notifications.json')],
    'GET /distribution/config.json': () => [200, readData('distribution.json')],
    'POST /main/SendShareAppEmail': (url) => {
        const to = url.searchParams.get('toAddress') || '';
        const from = url.searchParams.get('fromName') || '';
        if (!/^[^@\s]+@[^@\s]+\.[^@\s]+$/.test(to) || !from.trim()) return [400, { error: 'toAddress and fromName are required' }];
        outbox.push({ toAddress: to, fromName: from, sentUtc: new Date().toISOString() });
        return [200];
    },
    'GET /user/GetUserData': () => [200, userData],
    'POST /ai/GenerateQuery': (url, body) => {
        const filter = body.schemaRecordTypePropertyName && body.schemaRecordTypePropertyValue
            ? ` WHERE c.${body.schemaRecordTypePropertyName} = '${String(body.schemaRecordTypePropertyValue).replace(/'/g, "\\'")}'` : '';
        return [200, { success: true, generatedContent: `SELECT * FROM c${filter}`, explanation: 'Every document of the selected record type.' }];
    },
    'POST /ai/FixQuery': () => [200, { success: false }],
    'PUT /test/userdata': (url, body) => { userData = body.hasSubscription === undefined ? unpaid : body; return [200, userData]; },
    'GET /test/outbox': () => [200, outbox],
};
const needsSignIn = ['/user/', '/ai/'];

http.createServer(async (req, res) => {
    const url = new URL(req.url, 'http://localhost');
    const route = routes[`${req.method} ${url.pathname}`];
    if (!route) return send(res, 404, { error: 'not found' });
    if (needsSignIn.some(p => url.pathname.startsWith(p)) && !/^Bearer \S+/.test(req.headers.authorization || '')) return send(res, 401, { error: 'sign-in required' });
    try {
        const [status, body] = route(url, await readBody(req));
        send(res, status, body);
    } catch (e) {
        send(res, 400, { error: e.message });
    }
}).listen(port, '127.0.0.1', () => console.log(`api stand-in listening on http://127.0.0.1:${port}`));
