#!/usr/bin/env python3
"""Stand-in for a Dynamics CRM server (its Web API v9.0 and discovery) and its sign-in service.

Serves one organization on 127.0.0.1 with its records in memory, for the plug-in's tests and
example: python3 crm_server.py --port P --user U --password W --organization O
"""
import argparse, base64, json, re, secrets, uuid
import xml.etree.ElementTree as ET
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

USER_ID = str(uuid.uuid4())
tables = {}          # table name -> {id: record}
audited = {}         # table name -> IsAuditEnabled
tokens = set()


def text(value):
    return json.dumps(value) if isinstance(value, bool) or value is None else str(value)


def error(message):
    return {'error': {'message': message}}


def audit(table, key, operation, names):
    organization = next(iter(tables['organization'].values()))
    if organization['isauditenabled'] and audited.get(table):
        audit_id = str(uuid.uuid4())
        tables.setdefault('audit', {})[audit_id] = {
            'auditid': audit_id, 'createdon': datetime.now(timezone.utc).isoformat(timespec='seconds'),
            'action': operation, 'operation': operation, 'objecttypecode': table,
            '_objectid_value': key, '_userid_value': USER_ID, 'attributemask': ','.join(names)}


def write(table, key, body):
    # creates (key None) or updates a record; a lookup n@odata.bind is kept as _n_value
    changes = {}
    for name, value in body.items():
        if name.endswith('@odata.bind'):
            changes['_%s_value' % name[:-len('@odata.bind')]] = re.search(r'\(([^)]+)\)', value)[1]
        else:
            changes[name] = value
    rows = tables.setdefault(table, {})
    operation = 2 if key else 1
    if key is None:
        key = str(uuid.uuid4())
        rows[key] = {table + 'id': key}
    rows[key].update(changes)
    audit(table, key, operation, list(changes))
    return key


def columns(query):
    return [n for n in query.get('$select', '').split(',') if n]


def select(record, names, table):
    return record if not names else {k: v for k, v in record.items() if k in names or k == table + 'id'}


def condition(record, node):
    value, operator, wanted = record.get(node.get('attribute')), node.get('operator'), node.get('value') or ''
    if operator == 'null':
        return value is None
    if operator == 'not-null':
        return value is not None
    if operator == 'like':
        return value is not None and re.fullmatch(re.escape(wanted).replace('%', '.*'), text(value), re.I) is not None
    if operator in ('eq', 'ne'):
        return (text(value).lower() == wanted.lower()) == (operator == 'eq')
    raise ValueError('unsupported condition operator %s' % operator)


def matches(record, node):
    results = [matches(record, child) if child.tag == 'filter' else condition(record, child)
               for child in node if child.tag in ('filter', 'condition')]
    return any(results) if node.get('type') == 'or' else all(results)


def fetch(table, rows, xml):
    entity = ET.fromstring(xml).find('entity')
    found = [r for r in rows.values() if all(matches(r, f) for f in entity.findall('filter'))]
    for order in reversed(entity.findall('order')):
        found.sort(key=lambda r: text(r.get(order.get('attribute'))), reverse=order.get('descending') == 'true')
    names = [] if entity.find('all-attributes') is not None else [a.get('name') for a in entity.findall('attribute')]
    return [select(r, names, table) for r in found]


def listing(table, rows, query):
    if 'fetchXml' in query:
        return fetch(table, rows, query['fetchXml'])
    clauses = [c.split(' eq ', 1) for c in query['$filter'].split(' and ')] if '$filter' in query else []
    found = [r for r in rows.values() if all(text(r.get(a)) == v.strip("'") for a, v in clauses)]
    return [select(r, columns(query), table) for r in found]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def reply(self, status, payload=None, headers=()):
        data = b'' if payload is None else json.dumps(payload).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if data:
            self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        kind, _, value = (self.headers.get('Authorization') or '').partition(' ')
        if kind == 'Bearer':
            return value in tokens
        if kind == 'Basic':
            user, _, password = base64.b64decode(value).decode().partition(':')
            return user.split('\\')[-1] == args.user and password == args.password
        return False

    def serve(self):
        url = urlsplit(self.path)   # absolute-form targets too, as sent through a proxy
        path, query = unquote(url.path), {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if path.endswith('/oauth2/token') and self.command == 'POST':
            form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
            if form.get('grant_type') == 'password' and (form.get('username'), form.get('password')) == (args.user, args.password):
                token = secrets.token_hex(16)
                tokens.add(token)
                return self.reply(200, {'token_type': 'Bearer', 'access_token': token, 'resource': form.get('resource')})
            return self.reply(400, {'error': 'invalid_grant', 'error_description': 'wrong user name or password'})
        if not self.authorized():
            return self.reply(401, error('The user is not signed in'), [('WWW-Authenticate', 'Basic realm="crm"')])
        instance = re.fullmatch(r"/api/discovery/v9\.0/Instances\(UniqueName='([^']*)'\)", path)
        if instance:
            if instance[1] != args.organization:
                return self.reply(404, error('organization %s is not found' % instance[1]))
            return self.reply(200, {'UniqueName': instance[1], 'ApiUrl': 'http://%s/%s' % (self.headers['Host'], instance[1])})
        root = '/%s/api/data/v9.0/' % args.organization
        if not path.startswith(root):
            return self.reply(404, error('resource %s is not found' % path))
        try:
            self.data(path[len(root):], query, json.loads(body or b'{}'))
        except (ValueError, KeyError, TypeError, ET.ParseError) as e:
            self.reply(400, error('bad request: %s' % e))

    do_GET = do_POST = do_PATCH = do_PUT = do_DELETE = serve

    def data(self, resource, query, body):
        method = self.command
        if resource == 'WhoAmI':
            return self.reply(200, {'UserId': USER_ID})
        definition = re.fullmatch(r"EntityDefinitions\(LogicalName='(\w+)'\)", resource)
        if definition:
            name = definition[1]
            if method == 'PUT':
                audited[name] = bool(body['IsAuditEnabled']['Value'])
                return self.reply(204)
            metadata = {'LogicalName': name, 'EntitySetName': name + 's', 'PrimaryIdAttribute': name + 'id',
                        'IsAuditEnabled': {'Value': audited.get(name, False)}}
            return self.reply(200, select(metadata, columns(query), ''))
        target = re.fullmatch(r'(\w+)s(?:\(([\w-]+)\))?(/Microsoft\.Dynamics\.CRM\.ExecuteWorkflow)?', resource)
        if not target:
            return self.reply(404, error('resource %s is not found' % resource))
        table, key, action = target.groups()
        rows = tables.setdefault(table, {})
        if key is not None and key not in rows:
            return self.reply(404, error('%s With Id = %s Does Not Exist' % (table, key)))
        if action:
            if table != 'workflow':
                return self.reply(404, error('%s is not a workflow' % table))
            job = write('asyncoperation', None, {
                'name': rows[key].get('name'), '_workflowactivationid_value': key,
                '_regardingobjectid_value': body['EntityId'], 'statecode': 0})
            return self.reply(200, {'Id': job})
        if key is None and method == 'POST':
            key = write(table, None, body)
            return self.reply(204, None, [('OData-EntityId', 'http://%s/%s/api/data/v9.0/%ss(%s)' % (self.headers['Host'], args.organization, table, key))])
        if key is None:
            return self.reply(200, {'value': listing(table, rows, query)})
        if method == 'GET':
            return self.reply(200, select(rows[key], columns(query), table))
        if method == 'PATCH':
            write(table, key, body)
        elif method == 'DELETE':
            audit(table, key, 3, list(rows.pop(key)))
        else:
            return self.reply(405, error('%s is not allowed here' % method))
        self.reply(204)


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    for option in ('--user', '--password', '--organization'):
        parser.add_argument(option, required=True)
    parser.add_argument('--port', type=int, default=8080)
    args = parser.parse_args()
    organization_id = str(uuid.uuid4())
    tables['organization'] = {organization_id: {'organizationid': organization_id, 'name': args.organization, 'isauditenabled': False}}
    ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
