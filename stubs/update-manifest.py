#!/usr/bin/env python3
# Tool for the payload stand-in (stubs/payload): writes sha256 and bytes of each payload file into the rule table
# of scripts/payload-rules.sh, then sha256 and bytes of every manifest.json entry. Run after any payload change.
import hashlib, json, os, re
root = os.path.join(os.path.dirname(os.path.abspath(__file__)), "payload")
def stat(name):
    data = open(os.path.join(root, name), "rb").read()
    return hashlib.sha256(data).hexdigest(), len(data)
rules = os.path.join(root, "scripts", "payload-rules.sh")
def row(m):
    fields = m.group(0).split(" ")
    fields[3], fields[4] = map(str, stat(fields[1]))
    return " ".join(fields)
text = open(rules, encoding="utf-8").read()
head, rest = text.split("WELT_RULES='", 1)
table, tail = rest.split("'", 1)
table = re.sub(r"(?m)^\S+ \S+ \S+ \S+ \S+ \S+ \S+ \S+ \S+$", row, table)
open(rules, "w", encoding="utf-8").write(head + "WELT_RULES='" + table + "'" + tail)
path = os.path.join(root, "manifest.json")
manifest = json.load(open(path, encoding="utf-8"))
for item in manifest["files"]:
    item["sha256"], item["bytes"] = stat(item["file"])
open(path, "w", encoding="utf-8").write(json.dumps(manifest, ensure_ascii=False, indent=2) + "\n")
