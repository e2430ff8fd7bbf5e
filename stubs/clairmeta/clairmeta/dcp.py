# Stand-in for clairmeta.DCP: finds a package's ASSETMAP and VOLINDEX, then the packing lists and
# compositions the ASSETMAP points to, and reads what the checks need from them (SMPTE or Interop).
import os
import xml.etree.ElementTree as ET


def local(tag):
    return tag.rsplit("}", 1)[-1] if isinstance(tag, str) else ""


def children(node, name):
    return [c for c in (node if node is not None else []) if local(c.tag) == name]


def child(node, name):
    found = children(node, name)
    return found[0] if found else None


def text(node, name, default=None):
    c = child(node, name)
    return c.text.strip() if c is not None and c.text else default


def uuid_of(value):
    value = (value or "").strip().lower()
    return value[9:] if value.startswith("urn:uuid:") else value


class XmlDoc(object):
    def __init__(self, path, root_dir):
        self.path = path
        self.name = os.path.relpath(path, root_dir)
        self.root = None
        self.error = None
        try:
            self.root = ET.parse(path).getroot()
        except (ET.ParseError, OSError) as e:
            self.error = str(e)

    @property
    def id(self):
        return uuid_of(text(self.root, "Id")) if self.root is not None else ""


class DCP(object):
    def __init__(self, path, kdm=None, pkey=None):
        self.path = os.path.abspath(path)
        self.parsed = False

    def parse(self):
        names = sorted(os.listdir(self.path))
        self.list_am = [XmlDoc(os.path.join(self.path, n), self.path)
                        for n in names if n.upper() in ("ASSETMAP", "ASSETMAP.XML")]
        self.list_vol = [XmlDoc(os.path.join(self.path, n), self.path)
                         for n in names if n.upper() in ("VOLINDEX", "VOLINDEX.XML")]
        self.assets = {}
        for am in self.list_am:
            for asset in children(child(am.root, "AssetList"), "Asset"):
                chunk = child(child(asset, "ChunkList"), "Chunk")
                rel = text(chunk, "Path", "")
                self.assets[uuid_of(text(asset, "Id"))] = {
                    "path": os.path.join(self.path, rel),
                    "name": rel,
                    "pkl": (text(asset, "PackingList", "") or "").lower() == "true",
                    "length": text(chunk, "Length"),
                    "chunk": chunk,
                }
        self.list_pkl = [XmlDoc(a["path"], self.path) for a in self.assets.values()
                         if a["pkl"] and os.path.isfile(a["path"])]
        self.list_cpl = []
        self.list_bad_xml = []
        for pkl in self.list_pkl:
            for asset in children(child(pkl.root, "AssetList"), "Asset"):
                entry = self.assets.get(uuid_of(text(asset, "Id")))
                if entry and entry["path"].lower().endswith(".xml") and os.path.isfile(entry["path"]):
                    doc = XmlDoc(entry["path"], self.path)
                    if doc.root is not None and local(doc.root.tag) == "CompositionPlaylist":
                        self.list_cpl.append(doc)
                    elif doc.error:
                        self.list_bad_xml.append(doc)
        self.cpls = [self._read_cpl(doc) for doc in self.list_cpl]
        self.signed = any(child(d.root, "Signature") is not None
                          for d in self.list_pkl + self.list_cpl if d.root is not None)
        self.parsed = True
        return self

    @staticmethod
    def _read_cpl(doc):
        reels = []
        for number, reel in enumerate(children(child(doc.root, "ReelList"), "Reel"), 1):
            assets = []
            for node in child(reel, "AssetList") if child(reel, "AssetList") is not None else []:
                kind = local(node.tag)
                if kind == "CompositionMetadataAsset":
                    continue
                intrinsic = int(text(node, "IntrinsicDuration", "0") or 0)
                entry = int(text(node, "EntryPoint", "0") or 0)
                duration = text(node, "Duration")
                assets.append({
                    "kind": kind,
                    "id": uuid_of(text(node, "Id")),
                    "edit_rate": " ".join((text(node, "EditRate", "") or "").split()),
                    "duration": int(duration) if duration else intrinsic - entry,
                    "entry": entry,
                    "intrinsic": intrinsic,
                    "node": node,
                })
            reels.append({"number": number, "id": uuid_of(text(reel, "Id")), "assets": assets})
        return {"doc": doc, "id": doc.id, "title": text(doc.root, "ContentTitleText", ""), "reels": reels}

    def list_checks(self):
        from clairmeta.dcp_check import DCPChecker
        return DCPChecker.list_checks()

    def check(self, profile=None, ov_path=None, hash_callback=None, check_callback=None):
        from clairmeta.dcp_check import DCPChecker
        from clairmeta.profile import get_default_profile
        if not self.parsed:
            self.parse()
        checker = DCPChecker(self, profile or get_default_profile(), ov_path, hash_callback, check_callback)
        report = checker.check()
        return report.is_valid(), report
