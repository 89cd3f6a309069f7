#!/usr/bin/env python3
"""Stand-in for the OData data service: serves data.json as Atom feeds (and KML, RDF, JSON) under /v1/ on 127.0.0.1:18081."""
import json
import os
import re
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape, quoteattr

DATA_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data.json')
TERM = re.compile(r"^(\w+) eq '([^']*)'$")
ATOM = ('<?xml version="1.0" encoding="utf-8"?><feed xmlns="http://www.w3.org/2005/Atom" '
        'xmlns:d="http://schemas.microsoft.com/ado/2007/08/dataservices" '
        'xmlns:m="http://schemas.microsoft.com/ado/2007/08/dataservices/metadata">%s</feed>')


def keyed(partition, rows, stamp):
    return [dict(PartitionKey=partition, RowKey='%04d' % i, Timestamp=stamp, **row) for i, row in enumerate(rows)]


def table(container, name):
    """The rows of a table with their keys, or None when there is no such table."""
    with open(DATA_FILE) as f:
        data = json.load(f)
    stamp = datetime.fromtimestamp(os.path.getmtime(DATA_FILE), timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ')
    if not container:
        return keyed('endpoints', [{k: v for k, v in c.items() if k != 'sets'} for c in data], stamp) if name == 'AvailableEndpoints' else None
    sets = next((c.get('sets') for c in data if c['alias'] == container), None)
    if sets is None:
        return None
    if name == 'TableMetadata':
        return keyed(container, [{k: v for k, v in s.items() if k not in ('columns', 'rows')} for s in sets], stamp)
    if name == 'EntityMetadata':
        return keyed(container, [dict(entityset=s['entityset'], entitykind=s['entitykind'], entityid='System.Guid', **s['columns'])
                                 for s in sets], stamp)
    rows = next((s['rows'] for s in sets if s['entityset'] == name), None)
    if rows is None:
        return None
    return [dict(r, entityid=str(uuid.uuid5(uuid.NAMESPACE_URL, '%s/%s/%s' % (container, name, r['RowKey']))))
            for r in keyed(name, rows, stamp)]


def select(rows, query):
    """The page of rows that the query asks for, and the rows left after it; ValueError for a query it can't read."""
    terms = [TERM.match(t.strip()) for t in query['$filter'].split(' and ')] if '$filter' in query else []
    if not all(terms):
        raise ValueError(query['$filter'])
    rows = [r for r in rows if all(str(r.get(t.group(1))) == t.group(2) for t in terms)]
    if 'NextPartitionKey' in query:
        start = (query['NextPartitionKey'], query.get('NextRowKey', ''))
        rows = [r for r in rows if (r['PartitionKey'], r['RowKey']) >= start]
    top = int(query.get('$top', len(rows)))
    return rows[:top], rows[top:]


def properties(row):
    return ''.join('<d:%s>%s</d:%s>' % (k, escape(str(v)), k) for k, v in row.items())


def render(rows, fmt, url):
    if fmt == 'kml':
        marks = '\n'.join('<Placemark><name>%s</name><Point><coordinates>%s,%s</coordinates></Point></Placemark>'
                        % (escape(str(r.get('name', r['RowKey']))), r['longitude'], r['latitude']) for r in rows if 'latitude' in r)
        return 'application/vnd.google-earth.kml+xml', '<kml xmlns="http://www.opengis.net/kml/2.2"><Document>%s</Document></kml>' % marks
    if fmt == 'rdf':
        items = '\n'.join('<rdf:Description rdf:about=%s>%s</rdf:Description>' % (quoteattr(url + '/' + r['RowKey']), properties(r))
                        for r in rows)
        return 'application/rdf+xml', ('<rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns:d=%s>%s</rdf:RDF>'
                                       % (quoteattr(url + '#'), items))
    if fmt == 'json':
        return 'application/json', json.dumps(rows, indent=1)
    return 'application/atom+xml', ATOM % ''.join('<entry><content type="application/xml"><m:properties>%s</m:properties></content></entry>'
                                                  % properties(r) for r in rows)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
        path = parts.path.split('/')[2:] if parts.path.startswith('/v1/') else []
        rows = table(*(path if len(path) == 2 else [''] + path)) if 1 <= len(path) <= 2 else None
        if rows is None:
            return self.answer(404, 'text/plain', 'Not found')
        try:
            page, rest = select(rows, query) if 'format' not in query else (rows, [])
        except ValueError:
            return self.answer(400, 'text/plain', 'Bad request')
        headers = {'x-ms-continuation-Next' + k: rest[0][k] for k in ('PartitionKey', 'RowKey')} if rest else {}
        self.answer(200, *render(page, query.get('format'), 'http://%s%s' % (self.headers['Host'], parts.path)), **headers)

    def answer(self, status, content_type, body, **headers):
        data = body.encode('utf-8')
        self.send_response(status)
        for name, value in dict(headers, **{'Content-Type': content_type + '; charset=utf-8', 'Content-Length': len(data)}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 18081), Handler).serve_forever()
