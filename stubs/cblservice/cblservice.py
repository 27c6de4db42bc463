#!/usr/bin/env python3
"""Stand-in for the business-registry web service (SOAP, operation Process) on 127.0.0.1:8090.

Answers from registry.json beside it. For the approval request type it looks the
RegistrationNumber up and answers ResultData/ALBERTINAData/ALBERTINA/Response; for the subject
request type it looks CountryOfRegistration + RegistrationNumber up and answers ResultData/Result.
"""
import datetime
import itertools
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.etree import ElementTree as ET
from xml.sax.saxutils import escape

PORT = 8090
NS = "urn:cblservice"
DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "registry.json")))
REQUEST_IDS = itertools.count(1)
PARTIAL_RESULTS = ("IBLResult", "CRPDPHStatusResult", "CRIBISResult", "IRResult")


def child_text(element, name):
    """Text of the first element below `element` with this local name, whatever its namespace."""
    for e in element.iter():
        if e.tag.rsplit("}", 1)[-1] == name:
            return (e.text or "").strip()
    return None


def element(name, text):
    return "<%s>%s</%s>" % (name, escape(str(text)), name)


def approval(registration_number):
    found = [s for s in DATA["subjects"] if s["RegistrationNumber"] == registration_number]
    if not found:
        response = element("findResult", 0)
    else:
        response = element("findResult", 1) + "".join(
            element(k, found[0][k]) for k in ("RegistrationNumber", "TradeName", "Street", "Zip", "City"))
    return 1, None, "<ALBERTINAData><ALBERTINA><Response>%s</Response></ALBERTINA></ALBERTINAData>" % response


def subject(country, registration_number):
    found = [s for s in DATA["subjects"]
             if s["CountryOfRegistration"] == country and s["RegistrationNumber"] == registration_number]
    result = element("RequestDate", datetime.date.today().isoformat())
    if not found:
        error = "Subject %s %s is not in the registry" % (country, registration_number)
        return 2, error, "<Result>%s%s</Result>" % (result, element("Status", 2))
    result += element("Status", 1) + element("Result", found[0]["Result"])
    result += "".join(element(k, found[0][k]) for k in PARTIAL_RESULTS if k in found[0])
    return 1, None, "<Result>%s</Result>" % result


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>%s'
            '</soap:Body></soap:Envelope>' % body).encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        request_type = child_text(request, "RequestTypeID")
        number = child_text(request, "RegistrationNumber")
        if request_type == DATA["approvalRequestTypeID"]:
            status, error, data = approval(number)
        elif request_type == DATA["subjectRequestTypeID"]:
            status, error, data = subject(child_text(request, "CountryOfRegistration"), number)
        else:
            fault = "<soap:Fault><faultcode>soap:Client</faultcode>%s</soap:Fault>" % element(
                "faultstring", "Unknown RequestTypeID %s" % request_type)
            return self.answer(500, envelope(fault))
        result = element("Status", status) + element("RequestID", next(REQUEST_IDS))
        if error:
            result += "<Err>%s</Err>" % element("Message", error)
        result += '<ResultData xmlns="">%s</ResultData>' % data
        self.answer(200, envelope('<ProcessResponse xmlns="%s"><ProcessResult>%s</ProcessResult></ProcessResponse>'
                                  % (NS, result)))

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    print("registry stand-in on 127.0.0.1:%d" % PORT, flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
