# Stand-in for clairmeta's DCP checker (clairmeta.dcp_check): runs the check_* methods it has, in
# order, over a parsed DCP and collects what each finds in a CheckReport. Checks it lacks are not run.
import base64
import fnmatch
import hashlib
import os
import re
import time

from clairmeta.dcp import DCP, child, children, local, text, uuid_of

UUID_RE = re.compile(r"^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")


class CheckError(object):
    def __init__(self, message, name, criticality, asset=None):
        self.message = message
        self.name = name
        self.criticality = criticality
        self.asset = asset


class CheckExecution(object):
    def __init__(self, name, doc=""):
        self.name = name
        self.doc = doc
        self.errors = []
        self.seconds_elapsed = 0.0
        self.bypass = False

    def is_valid(self):
        return not any(e.criticality == "ERROR" for e in self.errors)


class CheckReport(object):
    def __init__(self, checks):
        self.checks = checks

    def is_valid(self):
        return all(c.is_valid() for c in self.checks if not c.bypass)


class DCPChecker(object):
    ORDER = [
        "check_dcp_foreign_files", "check_link_ov_asset", "check_vol_xml", "check_am_xml",
        "check_assets_am_path", "check_assets_am_size", "check_pkl_xml", "check_assets_pkl_hash",
        "check_assets_pkl_referenced_by_assetamp", "check_assets_pkl_size", "check_cpl_id_rfc4122",
        "check_cpl_reel_coherence", "check_cpl_reel_duration", "check_cpl_referenced_by_pkl",
        "check_cpl_xml",
    ]

    @classmethod
    def list_checks(cls):
        return list(cls.ORDER)

    def __init__(self, dcp, profile, ov_path=None, hash_callback=None, check_callback=None):
        self.dcp = dcp
        self.profile = profile
        self.ov = DCP(ov_path).parse() if ov_path and os.path.isdir(ov_path) else None
        self.hash_callback = hash_callback
        self.check_callback = check_callback
        self._current = None

    def check(self):
        checks = []
        for name in self.ORDER:
            execution = CheckExecution(name, (getattr(self, name).__doc__ or "").strip())
            checks.append(execution)
            if name in self.profile.get("bypass", []):
                execution.bypass = True
                continue
            self._current = execution
            if self.check_callback:
                self.check_callback(name, "start", execution)
            start = time.time()
            getattr(self, name)()
            execution.seconds_elapsed = time.time() - start
            if self.check_callback:
                self.check_callback(name, "done", execution)
        return CheckReport(checks)

    def criticality(self, name):
        table = self.profile.get("criticality", {})
        for pattern, level in table.items():
            if pattern != "default" and fnmatch.fnmatch(name, pattern):
                return level
        return table.get("default", "ERROR")

    def error(self, message, asset=None):
        name = self._current.name
        self._current.errors.append(CheckError(message, name, self.criticality(name), asset))

    # -- helpers --

    def _xml(self, docs, root_name, label):
        for doc in docs:
            if doc.error:
                self.error("{} is not well-formed XML: {}".format(label, doc.error), doc.name)
            elif local(doc.root.tag) != root_name:
                self.error("{} root element is {}, expected {}.".format(label, local(doc.root.tag), root_name), doc.name)

    def _pkl_assets(self):
        for pkl in self.dcp.list_pkl:
            for asset in children(child(pkl.root, "AssetList"), "Asset"):
                yield pkl, asset, self.dcp.assets.get(uuid_of(text(asset, "Id")))

    def _reel_assets(self):
        for cpl in self.dcp.cpls:
            for reel in cpl["reels"]:
                yield cpl, reel

    # -- checks --

    def check_dcp_foreign_files(self):
        """Every file in the package folder is listed by its ASSETMAP."""
        listed = set(os.path.normpath(a["path"]) for a in self.dcp.assets.values())
        listed.update(os.path.normpath(d.path) for d in self.dcp.list_am + self.dcp.list_vol)
        for root, dirs, files in os.walk(self.dcp.path):
            dirs[:] = [d for d in dirs if not d.startswith(".")]
            for f in files:
                path = os.path.normpath(os.path.join(root, f))
                if path not in listed and not f.startswith("."):
                    rel = os.path.relpath(path, self.dcp.path)
                    self.error("{} is not listed in the ASSETMAP.".format(rel), rel)

    def check_link_ov_asset(self):
        """Every track file a composition uses is in the package or in its OV."""
        known = set(self.dcp.assets) | (set(self.ov.assets) if self.ov else set())
        for cpl, reel in self._reel_assets():
            for a in reel["assets"]:
                if a["id"] not in known:
                    self.error("Reel {} {} urn:uuid:{} is found neither in the package nor in an OV.".format(
                        reel["number"], a["kind"], a["id"]), cpl["doc"].name)

    def check_vol_xml(self):
        """The VOLINDEX is present and well-formed."""
        if not self.dcp.list_vol:
            self.error("No VOLINDEX found in the package.", "VOLINDEX")
        self._xml(self.dcp.list_vol, "VolumeIndex", "VOLINDEX")

    def check_am_xml(self):
        """The ASSETMAP is present, single and well-formed."""
        if not self.dcp.list_am:
            self.error("No ASSETMAP found in the package.", "ASSETMAP")
        elif len(self.dcp.list_am) > 1:
            self.error("The package has more than one ASSETMAP.", "ASSETMAP")
        self._xml(self.dcp.list_am, "AssetMap", "ASSETMAP")

    def check_assets_am_path(self):
        """Every file the ASSETMAP lists exists."""
        for uuid, a in sorted(self.dcp.assets.items()):
            if not a["name"] or not os.path.isfile(a["path"]):
                self.error("{} (urn:uuid:{}), listed by the ASSETMAP, is missing.".format(a["name"], uuid), a["name"])

    def check_assets_am_size(self):
        """Every file the ASSETMAP lists has the length it declares."""
        for a in self.dcp.assets.values():
            if a["length"] and os.path.isfile(a["path"]) and int(a["length"]) != os.path.getsize(a["path"]):
                self.error("{} is {} bytes, the ASSETMAP declares {}.".format(
                    a["name"], os.path.getsize(a["path"]), a["length"]), a["name"])

    def check_pkl_xml(self):
        """Each packing list is well-formed and has an Id and an asset list."""
        if not self.dcp.list_pkl:
            self.error("The ASSETMAP marks no packing list that exists.", "ASSETMAP")
        self._xml(self.dcp.list_pkl, "PackingList", "Packing list")
        for pkl in self.dcp.list_pkl:
            if pkl.root is not None and (not pkl.id or child(pkl.root, "AssetList") is None):
                self.error("Packing list has no Id or no AssetList.", pkl.name)

    def check_assets_pkl_hash(self):
        """Every asset's SHA-1 hash matches the hash its packing list declares."""
        todo = [(p, x, e) for p, x, e in self._pkl_assets() if e and os.path.isfile(e["path"])]
        total = sum(os.path.getsize(e["path"]) for _, _, e in todo)
        done = 0
        for pkl, asset, entry in todo:
            declared = text(asset, "Hash", "")
            size = os.path.getsize(entry["path"])
            sha1 = hashlib.sha1()
            read = 0
            with open(entry["path"], "rb") as f:
                for block in iter(lambda: f.read(1 << 22), b""):
                    sha1.update(block)
                    read += len(block)
                    if self.hash_callback:
                        self.hash_callback(entry["name"], read, size, done + read, total)
            done += size
            actual = base64.b64encode(sha1.digest()).decode("ascii")
            if actual != declared:
                self.error("{}: SHA-1 hash is {}, the packing list declares {}.".format(
                    entry["name"], actual, declared or "none"), entry["name"])

    def check_assets_pkl_referenced_by_assetamp(self):
        """Every asset a packing list lists is in the ASSETMAP."""
        for pkl, asset, entry in self._pkl_assets():
            if entry is None:
                self.error("Asset urn:uuid:{} of the packing list is not in the ASSETMAP.".format(
                    uuid_of(text(asset, "Id"))), pkl.name)

    def check_assets_pkl_size(self):
        """Every asset has the size its packing list declares."""
        for pkl, asset, entry in self._pkl_assets():
            if entry and os.path.isfile(entry["path"]):
                declared, actual = text(asset, "Size", ""), os.path.getsize(entry["path"])
                if declared != str(actual):
                    self.error("{} is {} bytes, the packing list declares {}.".format(
                        entry["name"], actual, declared or "no size"), entry["name"])

    def check_cpl_id_rfc4122(self):
        """Each composition's Id is an RFC 4122 UUID."""
        for cpl in self.dcp.cpls:
            if not UUID_RE.match(cpl["id"]):
                self.error("Composition Id {} is not an RFC 4122 UUID.".format(cpl["id"] or "(none)"), cpl["doc"].name)

    def check_cpl_reel_coherence(self):
        """All assets of a reel share one edit rate."""
        for cpl, reel in self._reel_assets():
            rates = sorted(set(a["edit_rate"] for a in reel["assets"]))
            if len(rates) > 1:
                self.error("Reel {} mixes edit rates: {}.".format(
                    reel["number"], ", ".join("{} {}".format(a["kind"], a["edit_rate"]) for a in reel["assets"])),
                    cpl["doc"].name)

    def check_cpl_reel_duration(self):
        """All assets of a reel have the same duration, of at least one second."""
        for cpl, reel in self._reel_assets():
            durations = sorted(set(a["duration"] for a in reel["assets"]))
            if len(durations) > 1:
                self.error("Reel {} assets differ in duration: {}.".format(
                    reel["number"], ", ".join("{} {}".format(a["kind"], a["duration"]) for a in reel["assets"])),
                    cpl["doc"].name)
            for a in reel["assets"]:
                num, _, den = a["edit_rate"].partition(" ")
                if num.isdigit() and den.isdigit() and int(num) and a["duration"] * int(den) < int(num):
                    self.error("Reel {} {} lasts {} edit units, less than one second.".format(
                        reel["number"], a["kind"], a["duration"]), cpl["doc"].name)

    def check_cpl_referenced_by_pkl(self):
        """Each composition is listed by a packing list."""
        listed = set(uuid_of(text(x, "Id")) for _, x, _ in self._pkl_assets())
        for cpl in self.dcp.cpls:
            if cpl["id"] not in listed:
                self.error("Composition urn:uuid:{} is in no packing list.".format(cpl["id"]), cpl["doc"].name)

    def check_cpl_xml(self):
        """Each composition is well-formed, with an Id and a reel list."""
        self._xml(self.dcp.list_bad_xml, "CompositionPlaylist", "An XML asset of the packing list")
        if not self.dcp.list_cpl:
            self.error("The packing lists list no composition playlist that exists.", "CPL")
        for cpl in self.dcp.cpls:
            if not cpl["id"] or not cpl["reels"]:
                self.error("Composition has no Id or no reels.", cpl["doc"].name)
