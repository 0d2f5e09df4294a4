// Stand-in for a Cosmos DB account: the npm package @vercel/cosmosdb-server on plain HTTP, loopback,
// port $PORT (default 8081), with what the .NET SDK needs beyond it: account metadata pointing at
// http://, query plans that let the server run each query as written, and offers (throughput).
// Data lives in memory. Connection string: AccountEndpoint=http://localhost:8081/;AccountKey=<any base64>
const { createHttpServer } = require('@vercel/cosmosdb-server');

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

const server = createHttpServer();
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
        if (path === '' && typeof body === 'string') body = body.replaceAll('https://', 'http://');
        if (content && res.statusCode === 201) addOffer(JSON.parse(body), content);
        return end(body, ...rest);
    };
    handlePackage(req, res);
});
server.listen(port, '127.0.0.1', () => console.log(`Cosmos DB stand-in on http://localhost:${port}/`));
