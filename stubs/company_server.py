#!/usr/bin/env python3
"""Stand-in for the company's servers (sign-in, terminal activation, reports) that
IxveliaRetail_DAL_Remote calls; not the real service. Usage: company_server.py PORT [DATA].

Each call is a POST to /<call name> with form fields; 200 answers the result as text,
403 the reason of a refusal. Users and records come from company_data.json beside it.
The key the client sends is not checked. Terminal activation always refuses.
"""
import datetime
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

# report name: (records, period, scope, form)
REPORTS = {
    'TopupDailyReport': ('topup', 'day', 'user', 'total'),
    'TopupSupervisorDailyReport': ('topup', 'day', 'all', 'per user'),
    'TopupDailyDetailReport': ('topup', 'day', 'user', 'detail'),
    'TopupWeeklyReport': ('topup', 'week', 'user', 'total'),
    'TopupWeeklySupervisorReport': ('topup', 'week', 'all', 'per user'),
    'TopupSettlementReport': ('topup', 'week', 'all', 'total'),
    'TopupDailyReportBilling': ('billing', 'day', 'user', 'total'),
    'TopupDailyDetailReportBilling': ('billing', 'day', 'user', 'detail'),
    'BillingSettlementReport': ('billing', 'week', 'all', 'total'),
}


def period(kind, date, current_week):
    """First and last day: the date itself, or the Monday-to-Sunday week that holds it (or the one before)."""
    if kind == 'day':
        return date, date
    monday = date - datetime.timedelta(days=date.weekday())
    if not current_week:
        monday -= datetime.timedelta(days=7)
    return monday, monday + datetime.timedelta(days=6)


def summary(records):
    return 'count %d total %.2f' % (len(records), sum(amount for _, _, amount in records))


def report(data, name, user, form):
    source, kind, scope, shape = REPORTS[name]
    date = datetime.date.fromisoformat(form.get('date', ''))
    first, last = period(kind, date, form.get('currentWeek') == 'true')
    records = [r for r in data[source]
               if first.isoformat() <= r[0] <= last.isoformat() and (scope == 'all' or r[1] == user)]
    lines = ['%s %s' % (name, first if first == last else '%s to %s' % (first, last))]
    if shape == 'detail':
        lines += ['%s %s %.2f' % tuple(r) for r in records]
    elif shape == 'per user':
        for who in sorted({r[1] for r in records}):
            lines.append('%s %s' % (who, summary([r for r in records if r[1] == who])))
    else:
        lines.append(summary(records))
    return '\n'.join(lines)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode('utf-8')).items()}
        call = self.path.strip('/')
        sessions = self.server.sessions
        user = sessions.get(form.get('session'))
        if call == 'Login':
            if self.server.data['users'].get(form.get('user')) != form.get('password'):
                return self.answer(403, 'Wrong user name or password')
            session = str(uuid.uuid4())
            sessions[session] = form['user']
            return self.answer(200, session)
        if call == 'Logout':
            sessions.pop(form.get('session'), None)
            return self.answer(200, 'Logged out')
        if call == 'TerminalActivation':
            return self.answer(403, 'Terminal activation refused')
        if call not in REPORTS:
            return self.answer(404, 'Unknown call ' + call)
        if user is None:
            return self.answer(403, 'Not logged in')
        return self.answer(200, report(self.server.data, call, user, form))

    def answer(self, status, text):
        body = text.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    data_file = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'company_data.json')
    server = HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    with open(data_file) as f:
        server.data = json.load(f)
    server.sessions = {}
    server.serve_forever()


if __name__ == '__main__':
    main()
