// Stand-in for the Cosmos DB emulator: the npm package @vercel/cosmosdb-server on HTTPS, loopback,
// port $PORT (default 8081), with the certificate that stubs/stand-ins.sh makes, and with what the .NET
// SDK needs beyond the package: query plans that let the server run each query as written, offers
// (throughput), and a container replace that keeps the container's documents.
// Data lives in memory. Connection string: AccountEndpoint=https://localhost:8081/;AccountKey=<any base64>
const fs = require('fs');
const { createHttpsServer } = require('@vercel/cosmosdb-server');
const Collections = require('@vercel/cosmosdb-server/lib/account/collections').default;

const port = Number(process.env.PORT || 8081);
const offers = new Map(); // offer id -> offer
let nextOffer = 1;

function send(res, status, body) {
    res.writeHead(status, { 'content-type': 'application/json', 'x-ms-request-charge': '1', 'x-ms-activity-id': require('crypto').randomUUID() });
    res.end(JSON.stringify(body));
}

function readBody(req) {
    return new Promise(resolve => {
        let text = '';
        req.on('data', chunk => text += chunk);
        req.on('end', () => resolve(text ? JSON.parse(text) : {}));
    });
}

// Manual throughput: 400 to 1,000,000 RU/s in steps of 100; autoscale maximum: at least 1000 in steps of 1000.
function throughputError(content) {
    const max = content.offerAutopilotSettings && content.offerAutopilotSettings.maxThroughput;
    if (max !== undefined) return max >= 1000 && max % 1000 === 0 ? null : `The autoscale maximum throughput ${max} is invalid: it must be at least 1000 and a multiple of 1000.`;
    const rus = content.offerThroughput;
    return rus >= 400 && rus <= 1000000 && rus % 100 === 0 ? null : `The offer throughput provided (${rus}) is outside of the allowed range 400 to 1000000 in steps of 100.`;
}

// Autoscale runs at a tenth of its maximum until load raises it.
const autoscale = max => ({ offerThroughput: max / 10, offerAutopilotSettings: { maxThroughput: max } });

function offerContent(req) {
    const autopilot = req.headers['x-ms-cosmos-offer-autopilot-settings'];
    if (autopilot) return autoscale(JSON.parse(autopilot).maxThroughput);
    const manual = req.headers['x-ms-offer-throughput'];
    return manual ? { offerThroughput: Number(manual) } : null;
}

function addOffer(resource, content) {
    const id = `of${nextOffer++}`;
    offers.set(id, { id, _rid: id, _self: `offers/${id}/`, _etag: `"${id}-1"`, _ts: Math.floor(Date.now() / 1000),
        offerVersion: 'V2', offerType: 'Invalid', resource: resource._self, offerResourceId: resource._rid, content });
}

async function handleOffers(req, res, path) {
    if (req.method === 'POST') {
        const body = await readBody(req);
        // The SDK asks for the offer of one resource: ... where r.offerResourceId = @targetRID
        const rid = ((body.parameters || [])[0] || {}).value;
        const found = [...offers.values()].filter(x => x.offerResourceId === rid);
        return send(res, 200, { _rid: '', Offers: found, _count: found.length });
    }
    const id = path.split('/')[2];
    const offer = offers.get(id);
    if (!offer) return send(res, 404, { code: 'NotFound', message: `Offer ${id} does not exist.` });
    if (req.method === 'GET') return send(res, 200, offer);
    const body = await readBody(req);
    const error = throughputError(body.content || {});
    if (error) return send(res, 400, { code: 'BadRequest', message: error });
    const settings = body.content.offerAutopilotSettings;
    offer.content = settings ? autoscale(settings.maxThroughput) : { offerThroughput: body.content.offerThroughput };
    offer._etag = `"${id}-${Date.now()}"`;
    return send(res, 200, offer);
}

// The SDK asks the gateway for a plan before each query; this plan asks for no client-side rewrite
// and one full partition range, so the server runs the query as written.
const queryPlan = {
    partitionedQueryExecutionInfoVersion: 2,
    queryInfo: { distinctType: 'None', top: null, offset: null, limit: null, orderBy: [], orderByExpressions: [], groupByExpressions: [],
        groupByAliases: [], aggregates: [], groupByAliasToAggregateType: {}, rewrittenQuery: '', hasSelectValue: false, dCountInfo: null },
    queryRanges: [{ min: '', max: 'FF', isMinInclusive: true, isMaxInclusive: false }]
};

// A real account keeps a container's documents when its properties are replaced; the package stores a
// new, empty collection instead, so the old one is kept and given the new properties.
const replaceCollection = Collections.prototype.replace;
Collections.prototype.replace = function (data, original) {
    const kept = this._data.get(original._rid);
    const replaced = replaceCollection.call(this, data, original);
    kept._data = this._data.get(replaced._rid).read();
    this._data.set(replaced._rid, kept);
    return replaced;
};

const certificates = `${__dirname}/certificate`;
const server = createHttpsServer({ key: fs.readFileSync(`${certificates}/key.pem`), cert: fs.readFileSync(`${certificates}/cert.pem`) });
const handlePackage = server.listeners('request')[0];
server.removeAllListeners('request');
server.on('request', (req, res) => {
    const path = req.url.split('?')[0].replace(/\/+$/, '');
    if (req.headers['x-ms-cosmos-is-query-plan-request']) return send(res, 200, queryPlan);
    if (path.startsWith('/offers')) return handleOffers(req, res, path).catch(err => send(res, 500, { message: err.message }));

    const content = req.method === 'POST' && /^\/dbs(\/[^/]+\/colls)?$/.test(path) ? offerContent(req) : null;
    if (content && throughputError(content)) return send(res, 400, { code: 'BadRequest', message: throughputError(content) });
    const end = res.end.bind(res);
    res.end = (body, ...rest) => {
        if (content && res.statusCode === 201) addOffer(JSON.parse(body), content);
        return end(body, ...rest);
    };
    handlePackage(req, res);
});
server.listen(port, '127.0.0.1', () => console.log(`Cosmos DB stand-in on https://localhost:${port}/`));
