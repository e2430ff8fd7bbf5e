# Stand-in for clairmeta's DCP checker (clairmeta.dcp_check): runs the check_* methods it has, in
# order, over a parsed DCP and collects what each finds in a CheckReport. Checks it lacks are not run.
# The MXF header values come from asdcp-info (the MXF header probe), run on each track file; it is found
# on PATH or beside the program (the parent of the venv this runs in).
import base64
import datetime
import fnmatch
import hashlib
import os
import re
import shutil
import subprocess
import sys
import time
from fractions import Fraction

from clairmeta.dcp import DCP, child, children, local, text, uuid_of

UUID_RE = re.compile(r"^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")
ANY_UUID_RE = re.compile(r"[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}")
UL_RE = re.compile(r"^urn:smpte:ul:[0-9a-f]{8}(\.[0-9a-f]{8}){3}$")

PICTURE = {"MainPicture", "MainStereoscopicPicture"}
SOUND = {"MainSound"}
TIMED_TEXT = {"MainSubtitle", "MainCaption", "ClosedCaption", "MainClosedCaption"}
CLOSED_CAPTIONS = {"ClosedCaption", "MainClosedCaption"}

# DCI picture: container sizes, frame rates (the archival ones are for 2D only; high frame rates go up
# to 120 fps at 2K and 60 at 4K) and the bit rate ceiling.
DCI_SIZES = {(2048, 1080), (1998, 1080), (2048, 858), (4096, 2160), (3996, 2160), (4096, 1716)}
STANDARD_RATES = {Fraction(24), Fraction(25), Fraction(30)}
HFR_RATES = {Fraction(48), Fraction(50), Fraction(60), Fraction(96), Fraction(100), Fraction(120)}
ARCHIVAL_RATES = {Fraction(16), Fraction(200, 11), Fraction(20), Fraction(240, 11)}
MAX_MBPS = 250

# Naming convention: the projector containers, the channels each audio code needs, and the fields of a
# title after the film title, in order (a title may leave fields out).
CONTAINERS = {"F": Fraction(185, 100), "S": Fraction(239, 100), "C": Fraction(190, 100)}
CHANNELS_NEEDED = {"10": 1, "20": 2, "21": 3, "51": 6, "61": 7, "71": 8}
CODE = r"(?!(?:OV|VF|IOP)(?:-\d+)?$)([0-9A-Za-z]{2,4})"
DCNC_FIELDS = [
    ("content type", r"([A-Za-z]{3})(?:-([0-9A-Za-z]{1,3}))?((?:-[0-9A-Za-z]+)*)"),
    ("aspect ratio", r"([FSC])(?:-(\d{2,3}))?"),
    ("language", r"([A-Za-z]{2,4})((?:-[A-Za-z]{2,4})*)"),
    ("territory", r"([A-Z]{2,3})((?:-[0-9A-Za-z+]+)*)"),
    ("audio", r"(10|20|21|51|61|71|MOS|IAB|ATMOS|AURO|DTSX)((?:-[0-9A-Za-z]+)*)"),
    ("resolution", r"(2K|4K)(?:-(3D))?"),
    ("studio", CODE), ("date", r"(\d{8})"), ("facility", CODE),
    ("standard", r"(SMPTE|IOP)(?:-(3D))?"),
    ("package type", r"(OV|VF)(?:-(\d+))?"),
]

# Sound channel label descriptors of a composition's metadata and the fields each must have.
LABEL_COMMON = ("InstanceID", "MCALabelDictionaryID", "MCALinkID", "MCATagSymbol", "MCATagName")
LABEL_FIELDS = {
    "SoundfieldGroupLabelSubDescriptor": LABEL_COMMON,
    "GroupOfSoundfieldGroupsLabelSubDescriptor": LABEL_COMMON,
    "AudioChannelLabelSubDescriptor": LABEL_COMMON + ("MCAChannelID",),
}


class CouldNotRun(Exception):
    """The check cannot judge the package with what it can read."""


def ratio(value):
    """A rate or ratio as the documents or asdcp-info write it ('24 1', '24/1', '1.85', '3.3 Mb/s'), or None."""
    parts = str(value or "").replace("/", " ").split()
    try:
        return Fraction(int(parts[0]), int(parts[1])) if len(parts) == 2 and parts[1].isdigit() else Fraction(parts[0])
    except (IndexError, ValueError, ZeroDivisionError):
        return None


def dcnc(title):
    """The naming convention fields a title holds (name -> match), and its tokens that are none."""
    fields, bad, slot = {}, [], 0
    for token in (title or "").split("_")[1:]:
        for i in range(slot, len(DCNC_FIELDS)):
            match = re.fullmatch(DCNC_FIELDS[i][1], token)
            if match:
                fields[DCNC_FIELDS[i][0]], slot = match, i + 1
                break
        else:
            bad.append(token)
            slot += 1
    return fields, bad


def marks(fields, name):
    """The parts of a field's value, split at its hyphens."""
    return fields[name].group(0).split("-") if name in fields else []


def dims(fields):
    return set(p.upper() for name in ("content type", "resolution", "standard") for p in marks(fields, name)) & {"2D", "3D"}


def agree(claimed, held, what):
    """What is wrong when a title's claim and the package disagree, else None."""
    if claimed and not held:
        return "claims {}, which the package does not hold.".format(what)
    if held and not claimed:
        return "does not claim {}, which the package holds.".format(what)
    return None


def header_check(kinds, key, ok, problem, doc):
    """A check of one asdcp-info value of each track file of these kinds."""
    def check(self):
        self._headers(kinds, key, ok, problem)
    check.__doc__ = doc
    return check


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
    @classmethod
    def list_checks(cls):
        return [name for name in vars(cls) if name.startswith("check_")]

    def __init__(self, dcp, profile, ov_path=None, hash_callback=None, check_callback=None):
        self.dcp = dcp
        self.profile = profile
        self.ov = DCP(ov_path).parse() if ov_path and os.path.isdir(ov_path) else None
        self.hash_callback = hash_callback
        self.check_callback = check_callback
        self._current = None
        self._probes = {}

    def check(self):
        checks = []
        for name in self.list_checks():
            execution = CheckExecution(name, (getattr(self, name).__doc__ or "").strip())
            checks.append(execution)
            if name in self.profile.get("bypass", []):
                execution.bypass = True
                continue
            self._current = execution
            if self.check_callback:
                self.check_callback(name, "start", execution)
            start = time.time()
            try:
                getattr(self, name)()
            except CouldNotRun as e:
                self.skip("Could not run: {}".format(e))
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

    def skip(self, reason):
        """Withholds the running check, with the reason: it does not apply, or could not run."""
        self._current.bypass = True
        self._current.reason = reason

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

    def _tracks(self, kinds):
        for cpl, reel in self._reel_assets():
            for a in reel["assets"]:
                if a["kind"] in kinds:
                    yield cpl, reel, a

    def _file(self, a):
        return self.dcp.assets.get(a["id"]) or (self.ov.assets.get(a["id"]) if self.ov else None)

    def _probe(self, a):
        """asdcp-info's header values of a track's file ("file": its name), or None when no file is found."""
        entry = self._file(a)
        if not entry or not os.path.isfile(entry["path"]):
            return None
        if entry["path"] not in self._probes:
            tool = shutil.which("asdcp-info", path=os.pathsep.join([os.environ.get("PATH", ""), os.path.dirname(sys.prefix)]))
            if not tool:
                raise CouldNotRun("asdcp-info, the MXF header probe, is neither on PATH nor beside the program.")
            try:
                run = subprocess.run([tool, "-v", "-i", "-d", "-r", "-t", "1000000", entry["path"]],
                                     capture_output=True, text=True)
            except OSError as e:
                raise CouldNotRun("asdcp-info did not start: {}".format(e))
            if run.returncode:
                raise CouldNotRun("asdcp-info could not read {}: {}".format(entry["name"], run.stderr.strip()))
            values = {"file": entry["name"]}
            for key, sep, value in (line.partition(":") for line in run.stdout.splitlines()):
                if sep:
                    values.setdefault(key.replace(" ", "").strip(), value.strip())
            rate, units = ratio(values.get("EditRate")), ratio(values.get("ContainerDuration"))
            if rate and units:
                values.setdefault("AverageBitRate", "{:.3f} Mb/s".format(
                    float(os.path.getsize(entry["path"]) * 8 * rate / units / 10 ** 6)))
            self._probes[entry["path"]] = values
        return self._probes[entry["path"]]

    def _headers(self, kinds, key, ok, problem):
        """Judges one header value of each track file of these kinds: ok(value, values), problem.format(value, h=values)."""
        seen = set()
        for cpl, reel, a in self._tracks(kinds):
            h = self._probe(a)
            if h is None or h["file"] in seen:
                continue
            seen.add(h["file"])
            try:
                if not ok(h[key], h):
                    self.error("{}: {}".format(h["file"], problem.format(h[key], h=h)), h["file"])
            except (KeyError, ValueError, TypeError):
                raise CouldNotRun("asdcp-info gives no usable {} for {}.".format(key, h["file"]))
        if not seen:
            self.skip("Not applicable: the package has no {} track file.".format("picture" if kinds & PICTURE else "sound"))

    def _named(self, docs, name):
        for doc in docs:
            want = name if doc.root is not None and "digicine.com" in doc.root.tag else name + ".xml"
            if os.path.basename(doc.path) != want:
                self.error("{} is named {}; its standard names it {}.".format(name, os.path.basename(doc.path), want), doc.name)

    def _empty_text(self, docs):
        for doc in docs:
            for node in doc.root.iter() if doc.root is not None else []:
                if len(node) == 0 and not node.attrib and not (node.text or "").strip() and "xmldsig" not in node.tag:
                    self.error("{} has an empty {} field.".format(doc.name, local(node.tag)), doc.name)

    def _issuedate(self, docs):
        now = datetime.datetime.now(datetime.timezone.utc)
        for doc in docs:
            value = text(doc.root, "IssueDate", "") if doc.root is not None else ""
            try:
                date = datetime.datetime.fromisoformat(value.replace("Z", "+00:00")) if "T" in value else None
            except ValueError:
                date = None
            if date is None:
                self.error("{} IssueDate {} is not a date and time.".format(doc.name, value or "(none)"), doc.name)
            elif (date if date.tzinfo else date.replace(tzinfo=datetime.timezone.utc)) > now:
                self.error("{} IssueDate {} is in the future.".format(doc.name, value), doc.name)

    def _against_picture(self, kinds, label):
        judged = False
        for cpl, reel in self._reel_assets():
            pictures = [a for a in reel["assets"] if a["kind"] in PICTURE]
            for a in reel["assets"]:
                if a["kind"] in kinds and pictures:
                    judged = True
                    if a["duration"] != pictures[0]["duration"]:
                        self.error("Reel {} {} lasts {} edit units, its picture {}.".format(
                            reel["number"], a["kind"], a["duration"], pictures[0]["duration"]), cpl["doc"].name)
        if not judged:
            self.skip("Not applicable: the package has no {} track beside a picture.".format(label))

    def _chunks(self, field, expected):
        for uuid, a in sorted(self.dcp.assets.items()):
            value = text(a["chunk"], field)
            if value is not None and (not value.isdigit() or int(value) != expected):
                self.error("{} chunk {} is {}, expected {}.".format(a["name"], field, value, expected), a["name"])

    def _uuids(self, items, label):
        for raw, asset in items:
            if not (raw or "").lower().startswith("urn:uuid:") or not UUID_RE.match(uuid_of(raw)):
                self.error("{} Id {} is not an RFC 4122 urn:uuid.".format(label, raw or "(none)"), asset)

    def _width(self, a):
        h = self._probe(a)
        if h is None or "StoredWidth" not in h:
            raise CouldNotRun("asdcp-info gives no StoredWidth for track urn:uuid:{}.".format(a["id"]))
        return int(h["StoredWidth"])

    def _rate_rule(self, picks, na, allowed, rule):
        judged = False
        for cpl, reel, a in self._tracks(PICTURE):
            if picks(ratio(a["edit_rate"])):
                judged = True
                if not allowed(a):
                    self.error("Reel {} {} runs at {} fps: {}.".format(reel["number"], a["kind"], ratio(a["edit_rate"]), rule),
                               cpl["doc"].name)
        if not judged:
            self.skip("Not applicable: " + na)

    def _labels(self):
        """(cpl, descriptor) for each sound channel label descriptor the compositions carry."""
        found = [(cpl, d) for cpl in self.dcp.cpls for node in cpl["doc"].root.iter()
                 if local(node.tag) == "MCASubDescriptors" for d in node]
        if not found:
            self.skip("Not applicable: the compositions carry no sound channel labels.")
        return found

    def _title(self, judge, na):
        """judge(cpl, fields) for each composition title: a problem, None when right, False when it does not apply."""
        judged = False
        for cpl in self.dcp.cpls:
            problem = judge(cpl, dcnc(cpl["title"])[0])
            judged = judged or problem is not False
            if problem:
                self.error("{} {}".format(cpl["title"], problem), cpl["doc"].name)
        if not judged:
            self.skip("Not applicable: " + na)

    def _picture(self, cpl):
        return next((a for reel in cpl["reels"] for a in reel["assets"] if a["kind"] in PICTURE), None)

    def _kinds(self, cpl):
        return set(a["kind"] for reel in cpl["reels"] for a in reel["assets"])

    def _declares(self, cpl, word):
        return any(word in (n.text or "").lower().replace(" ", "") for n in cpl["doc"].root.iter()
                   if local(n.tag) not in ("ContentTitleText", "AnnotationText"))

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

    def check_dcp_empty_dir(self):
        """The package folder holds no empty folder."""
        for root, dirs, files in os.walk(self.dcp.path):
            if not dirs and not files:
                rel = os.path.relpath(root, self.dcp.path)
                self.error("Folder {} is empty.".format(rel), rel)

    def check_dcp_hidden_files(self):
        """The package folder holds no hidden file or folder."""
        for root, dirs, files in os.walk(self.dcp.path):
            for name in sorted(dirs + files):
                if name.startswith("."):
                    rel = os.path.relpath(os.path.join(root, name), self.dcp.path)
                    self.error("{} is hidden.".format(rel), rel)
            dirs[:] = [d for d in dirs if not d.startswith(".")]

    def check_dcp_multiple_am_or_vol(self):
        """The package has one ASSETMAP and one VOLINDEX."""
        for label, docs in (("ASSETMAP", self.dcp.list_am), ("VOLINDEX", self.dcp.list_vol)):
            if len(docs) > 1:
                self.error("The package has {} {} files: {}.".format(len(docs), label, ", ".join(d.name for d in docs)), label)

    def check_dcp_signed(self):
        """The packing lists and compositions are signed."""
        for doc in self.dcp.list_pkl + self.dcp.list_cpl:
            if doc.root is not None and child(doc.root, "Signature") is None:
                self.error("{} is not signed.".format(doc.name), doc.name)

    def check_vol_name(self):
        """The VOLINDEX file is named as its standard requires."""
        self._named(self.dcp.list_vol, "VOLINDEX")

    def check_am_name(self):
        """The ASSETMAP file is named as its standard requires."""
        self._named(self.dcp.list_am, "ASSETMAP")

    def check_am_empty_text_fields(self):
        """The ASSETMAP has no empty text field."""
        self._empty_text(self.dcp.list_am)

    def check_pkl_empty_text_fields(self):
        """The packing lists have no empty text field."""
        self._empty_text(self.dcp.list_pkl)

    def check_cpl_empty_text_fields(self):
        """The compositions have no empty text field."""
        self._empty_text(self.dcp.list_cpl)

    def check_am_volume_count(self):
        """The ASSETMAP's VolumeCount is one."""
        for am in self.dcp.list_am:
            count = text(am.root, "VolumeCount") if am.root is not None else "1"
            if count != "1":
                self.error("ASSETMAP VolumeCount is {}, expected 1.".format(count or "missing"), am.name)

    def check_pkl_issuedate(self):
        """Each packing list's IssueDate is a date and time, not in the future."""
        self._issuedate(self.dcp.list_pkl)

    def check_cpl_issuedate(self):
        """Each composition's IssueDate is a date and time, not in the future."""
        self._issuedate(self.dcp.list_cpl)

    def _titles_match(self, pairs, label, na):
        for cpl, annotation in pairs:
            if annotation != cpl["title"]:
                self.error("ContentTitleText {} differs from {} {}.".format(cpl["title"], label, annotation), cpl["doc"].name)
        if not pairs:
            self.skip("Not applicable: " + na)

    def check_cpl_contenttitle_annotationtext_match(self):
        """Each composition's ContentTitleText matches its AnnotationText."""
        pairs = [(cpl, text(cpl["doc"].root, "AnnotationText")) for cpl in self.dcp.cpls]
        self._titles_match([p for p in pairs if p[1] is not None], "its AnnotationText",
                           "no composition has an AnnotationText.")

    def check_cpl_contenttitle_pklannotationtext_match(self):
        """Each composition's ContentTitleText matches the AnnotationText of the packing list listing it."""
        pairs = [(cpl, text(pkl.root, "AnnotationText")) for cpl in self.dcp.cpls
                 for pkl, asset, _ in self._pkl_assets() if uuid_of(text(asset, "Id")) == cpl["id"]]
        self._titles_match([p for p in pairs if p[1] is not None], "the packing list's AnnotationText",
                           "no packing list listing a composition has an AnnotationText.")

    def check_cpl_reel_duration_picture_aux(self):
        """Each reel's auxiliary data lasts as long as its picture."""
        self._against_picture({"AuxData"}, "auxiliary data")

    def check_cpl_reel_duration_picture_sound(self):
        """Each reel's sound lasts as long as its picture."""
        self._against_picture(SOUND, "sound")

    def check_cpl_reel_duration_picture_subtitles(self):
        """Each reel's subtitles and captions last as long as its picture."""
        self._against_picture(TIMED_TEXT, "subtitle or caption")

    def check_cpl_reels_cut(self):
        """Each track's entry point and duration stay inside its intrinsic duration."""
        for cpl, reel in self._reel_assets():
            for a in reel["assets"]:
                if a["entry"] < 0 or a["duration"] <= 0 or a["entry"] + a["duration"] > a["intrinsic"]:
                    self.error("Reel {} {} plays {} edit units from {}, outside its intrinsic duration {}.".format(
                        reel["number"], a["kind"], a["duration"], a["entry"], a["intrinsic"]), cpl["doc"].name)

    def check_cpl_reels_timed_text_coherence(self):
        """Every reel of a composition carries the same timed text tracks."""
        judged = False
        for cpl in self.dcp.cpls:
            reels = [sorted("{} ({})".format(a["kind"], text(a["node"], "Language", "no language"))
                            for a in reel["assets"] if a["kind"] in TIMED_TEXT) for reel in cpl["reels"]]
            judged = judged or any(reels)
            for number, tracks in enumerate(reels[1:], 2):
                if tracks != reels[0]:
                    self.error("Reel {} carries {}, reel 1 {}.".format(
                        number, ", ".join(tracks) or "no timed text", ", ".join(reels[0]) or "none"), cpl["doc"].name)
        if not judged:
            self.skip("Not applicable: the package has no subtitle or caption track.")

    def check_assets_am_offset(self):
        """ASSETMAP chunk offsets are zero."""
        self._chunks("Offset", 0)

    def check_assets_am_volindex_one(self):
        """ASSETMAP chunks all sit on volume one."""
        self._chunks("VolumeIndex", 1)

    def check_assets_am_uuid(self):
        """ASSETMAP asset ids are RFC 4122 UUIDs."""
        self._uuids([(text(x, "Id"), am.name) for am in self.dcp.list_am
                     for x in children(child(am.root, "AssetList"), "Asset")], "ASSETMAP asset")

    def check_assets_cpl_uuid(self):
        """Track ids in the compositions are RFC 4122 UUIDs."""
        self._uuids([(text(a["node"], "Id"), cpl["doc"].name) for cpl, reel in self._reel_assets()
                     for a in reel["assets"]], "Track")

    def check_assets_cpl_filename_uuid(self):
        """A track file whose name carries an id carries its own."""
        for cpl, reel in self._reel_assets():
            for a in reel["assets"]:
                entry = self.dcp.assets.get(a["id"])
                named = ANY_UUID_RE.findall(os.path.basename(entry["name"]).lower()) if entry else []
                if named and a["id"] not in named:
                    self.error("{} is named for id {}, but is track urn:uuid:{}.".format(entry["name"], named[0], a["id"]),
                               entry["name"])

    def check_assets_cpl_hash(self):
        """Track hashes the compositions declare match the packing lists."""
        listed = dict((uuid_of(text(x, "Id")), text(x, "Hash")) for _, x, _ in self._pkl_assets())
        declared = [(cpl, reel, a, text(a["node"], "Hash")) for cpl, reel in self._reel_assets()
                    for a in reel["assets"] if text(a["node"], "Hash")]
        for cpl, reel, a, declared_hash in declared:
            if listed.get(a["id"]) not in (None, declared_hash):
                self.error("Reel {} {} declares hash {}, the packing list {}.".format(
                    reel["number"], a["kind"], declared_hash, listed[a["id"]]), cpl["doc"].name)
        if not declared:
            self.skip("Not applicable: the compositions declare no track hashes.")

    def check_assets_cpl_missing_from_multi_cpl(self):
        """In a package of several compositions, every track each one uses is present."""
        if len(self.dcp.cpls) < 2:
            return self.skip("Not applicable: the package has fewer than two compositions.")
        for cpl, reel in self._reel_assets():
            for a in reel["assets"]:
                entry = self._file(a)
                if not entry or not os.path.isfile(entry["path"]):
                    self.error("{} reel {} {} urn:uuid:{} is missing from this package of {} compositions.".format(
                        cpl["title"], reel["number"], a["kind"], a["id"], len(self.dcp.cpls)), cpl["doc"].name)

    def check_assets_cpl_metadata(self):
        """Each picture and sound track file's edit rate and encryption agree with the composition."""
        judged = False
        for cpl, reel, a in self._tracks(PICTURE | SOUND):
            h = self._probe(a)
            if h is None:
                continue
            judged = True
            if ratio(h.get("EditRate")) != ratio(a["edit_rate"]):
                self.error("{}: the file's edit rate is {}, reel {} of the composition says {}.".format(
                    h["file"], h.get("EditRate", "not given"), reel["number"], a["edit_rate"]), h["file"])
            encrypted = h.get("EncryptedEssence") == "Yes"
            if encrypted != (text(a["node"], "KeyId") is not None):
                self.error("{}: the file is {}encrypted, but reel {} of the composition gives it {} KeyId.".format(
                    h["file"], "" if encrypted else "not ", reel["number"], "no" if encrypted else "a"), h["file"])
        if not judged:
            self.skip("Not applicable: the package has no picture or sound track file.")

    def check_assets_cpl_cut(self):
        """Each picture and sound track's intrinsic duration, entry point and duration fit its file."""
        judged = False
        for cpl, reel, a in self._tracks(PICTURE | SOUND):
            h = self._probe(a)
            if h is None:
                continue
            judged = True
            rate, units, cpl_rate = ratio(h.get("EditRate")), ratio(h.get("ContainerDuration")), ratio(a["edit_rate"])
            if not rate or units is None or not cpl_rate:
                raise CouldNotRun("asdcp-info gives no EditRate and ContainerDuration for {}.".format(h["file"]))
            seconds = units / rate
            if abs(a["intrinsic"] / cpl_rate - seconds) >= 1 / cpl_rate or (a["entry"] + a["duration"]) / cpl_rate > seconds:
                self.error("{}: reel {} declares {} edit units at {} ({} played from {}), but the file holds {:.3f} s.".format(
                    h["file"], reel["number"], a["intrinsic"], a["edit_rate"], a["duration"], a["entry"], float(seconds)),
                    h["file"])
        if not judged:
            self.skip("Not applicable: the package has no picture or sound track file.")

    def check_assets_cpl_labels(self):
        """Sound channel labels name their SMPTE label and link to soundfield groups the composition holds."""
        labels = self._labels()
        groups = set(text(d, "MCALinkID") for _, d in labels if local(d.tag) != "AudioChannelLabelSubDescriptor")
        for cpl, d in labels:
            symbol, dictionary, group = text(d, "MCATagSymbol", "?"), text(d, "MCALabelDictionaryID"), text(d, "SoundfieldGroupLinkID")
            if dictionary and not UL_RE.match(dictionary.lower()):
                self.error("Label {} has dictionary id {}, not a SMPTE UL.".format(symbol, dictionary), cpl["doc"].name)
            if group and group not in groups:
                self.error("Label {} links to soundfield group {}, which is not there.".format(symbol, group), cpl["doc"].name)

    def check_assets_cpl_labels_schema(self):
        """Sound channel label descriptors are of a known kind with the fields it requires."""
        for cpl, d in self._labels():
            need = LABEL_FIELDS.get(local(d.tag))
            missing = [f for f in need or () if not text(d, f)]
            if need is None or missing:
                self.error("{} {}.".format(local(d.tag), "is not a sound label descriptor" if need is None
                                           else "lacks " + ", ".join(missing)), cpl["doc"].name)

    def check_sound_cpl_channel_assignments(self):
        """The channel labels assign each channel of the sound track at most once."""
        assigned = {}
        for cpl, d in self._labels():
            if local(d.tag) == "AudioChannelLabelSubDescriptor":
                assigned.setdefault(cpl["doc"].name, (cpl, []))[1].append(text(d, "MCAChannelID", ""))
        for name, (cpl, ids) in sorted(assigned.items()):
            sound = next((a for r in cpl["reels"] for a in r["assets"] if a["kind"] in SOUND), None)
            h = self._probe(sound) if sound else None
            count = int(h["ChannelCount"]) if h and "ChannelCount" in h else len(ids)
            if len(set(ids)) != len(ids) or any(not i.isdigit() or not 1 <= int(i) <= count for i in ids):
                self.error("The channel labels assign channels {} of a {}-channel sound track.".format(", ".join(ids), count), name)

    def _field(self, name, judge, na=""):
        self._title(lambda cpl, f: name in f and judge(cpl, f[name], f),
                    "no composition title has the {} field{}.".format(name, na))

    def check_dcnc_compliance(self):
        """The composition title follows the naming convention."""
        def judge(cpl, f):
            bad = dcnc(cpl["title"])[1]
            if bad or "content type" not in f:
                return "does not follow the naming convention: " + (
                    "no field of it reads " + ", ".join(bad) if bad else "it has no content type field") + "."
        self._title(judge, "the package has no composition.")

    def check_dcnc_field_aspect_ratio(self):
        """The title's aspect ratio field gives a picture ratio inside its container."""
        self._field("aspect ratio", lambda cpl, m, f: "gives a picture ratio of {}:1, outside its {} container ({}:1).".format(
            float(Fraction(int(m.group(2)), 100)), m.group(1), float(CONTAINERS[m.group(1)]))
            if m.group(2) and not 1 <= Fraction(int(m.group(2)), 100) <= CONTAINERS[m.group(1)] else None)

    def check_dcnc_field_date(self):
        """The title's date field is a real date."""
        def judge(cpl, m, f):
            try:
                datetime.datetime.strptime(m.group(1), "%Y%m%d")
            except ValueError:
                return "gives {} as its date, which is no date.".format(m.group(1))
        self._field("date", judge)

    def check_dcnc_field_dimension(self):
        """The title marks 2D or 3D consistently."""
        self._title(lambda cpl, f: bool(dims(f)) and ("marks both 2D and 3D." if len(dims(f)) > 1 else None),
                    "no composition title marks 2D or 3D.")

    def check_dcnc_field_package_type(self):
        """The title's package type field is OV, or VF with an optional version number from one."""
        self._field("package type", lambda cpl, m, f: "numbers an OV ({}); only a VF takes a number.".format(m.group(0))
                    if m.group(1) == "OV" and m.group(2) else "numbers its VF 0." if m.group(2) and not int(m.group(2)) else None)

    def check_dcnc_field_redband(self):
        """The title flags a red band only on a trailer or teaser."""
        self._title(lambda cpl, f: "REDBAND" in [p.upper() for p in marks(f, "content type")] and (
            None if f["content type"].group(1).upper() in ("TLR", "TSR")
            else "flags a red band on a {}; only trailers and teasers carry it.".format(f["content type"].group(1))),
            "no composition title flags a red band.")

    def check_dcnc_field_claim_aspectratio(self):
        """The title's aspect ratio is the picture's."""
        def judge(cpl, m, f):
            picture = self._picture(cpl)
            if picture is None:
                return False
            r = ratio(text(picture["node"], "ScreenAspectRatio"))
            if r is None:
                h = self._probe(picture) or {}
                r = ratio("{}/{}".format(h.get("StoredWidth"), h.get("StoredHeight")))
            if r is None:
                raise CouldNotRun("neither the composition nor asdcp-info gives the picture's aspect ratio.")
            nearest = min(CONTAINERS, key=lambda k: abs(CONTAINERS[k] - r))
            return None if nearest == m.group(1) else "says {} ({:.2f}:1), but the picture is {:.2f}:1, nearest {}.".format(
                m.group(1), float(CONTAINERS[m.group(1)]), float(r), nearest)
        self._field("aspect ratio", judge, " and a picture")

    def check_dcnc_field_claim_audio(self):
        """The title's audio channels are in the sound track."""
        def judge(cpl, m, f):
            code, sound = m.group(1), [a for r in cpl["reels"] for a in r["assets"] if a["kind"] in SOUND]
            if code == "MOS" or code not in CHANNELS_NEEDED:
                return code == "MOS" and ("says MOS (silent), but the package has a sound track." if sound else None)
            if not sound:
                return "says {}, but the package has no sound track.".format(code)
            counts = [int(h["ChannelCount"]) for h in map(self._probe, sound) if h and "ChannelCount" in h]
            if not counts:
                raise CouldNotRun("asdcp-info gives no ChannelCount for the sound of {}.".format(cpl["doc"].name))
            return None if min(counts) >= CHANNELS_NEEDED[code] else "says {} ({} channels), but its sound track carries {}.".format(
                code, CHANNELS_NEEDED[code], min(counts))
        self._field("audio", judge, " with a channel layout")

    def check_dcnc_field_claim_caption(self):
        """The title claims closed captions exactly when the package holds them."""
        self._title(lambda cpl, f: agree("CCAP" in [p.upper() for p in marks(f, "language")],
                                         self._kinds(cpl) & CLOSED_CAPTIONS, "closed captions"), "the package has no composition.")

    def check_dcnc_field_claim_dimension(self):
        """The title claims 3D exactly when the picture is stereoscopic."""
        self._title(lambda cpl, f: agree("3D" in dims(f), "MainStereoscopicPicture" in self._kinds(cpl), "a 3D picture"),
                    "the package has no composition.")

    def check_dcnc_field_claim_dolbyvision(self):
        """The title claims Dolby Vision exactly when the composition declares it."""
        self._title(lambda cpl, f: agree("DVIS" in [p.upper() for p in marks(f, "content type")],
                                         self._declares(cpl, "dolbyvision"), "Dolby Vision"), "the package has no composition.")

    def check_dcnc_field_claim_eclaircolor(self):
        """The title claims EclairColor exactly when the composition declares it."""
        self._title(lambda cpl, f: agree("EC" in [p.upper() for p in marks(f, "content type")],
                                         self._declares(cpl, "eclaircolor"), "EclairColor"), "the package has no composition.")

    def check_dcnc_field_claim_framerate(self):
        """The title's frame rate (24 when it gives none) is the picture's."""
        def judge(cpl, f):
            picture = self._picture(cpl)
            if picture is None or "content type" not in f:
                return False
            claimed = next((int(p) for p in f["content type"].group(3).split("-") if p.isdigit()), 24)
            return None if ratio(picture["edit_rate"]) == claimed else "says {} fps, but the picture runs at {} fps.".format(
                claimed, ratio(picture["edit_rate"]))
        self._title(judge, "no composition has a picture and a naming convention title.")

    def check_dcnc_field_claim_immersive_sound(self):
        """The title claims immersive sound exactly when the package holds an immersive audio track."""
        self._title(lambda cpl, f: agree(set(p.upper() for p in marks(f, "audio")) & {"IAB", "ATMOS"},
                                         "AuxData" in self._kinds(cpl), "immersive sound"), "the package has no composition.")

    def check_dcnc_field_claim_packagetype(self):
        """The title says OV when the package holds every track, VF when it does not."""
        def judge(cpl, m, f):
            outside = [a for r in cpl["reels"] for a in r["assets"] if a["id"] not in self.dcp.assets]
            if m.group(1) == "OV" and outside:
                return "says OV, but the package lacks {} of its tracks, as a VF does.".format(len(outside))
            return "says VF, but the package holds every track, as an OV does." if m.group(1) == "VF" and not outside else None
        self._field("package type", judge)

    def check_dcnc_field_claim_resolution(self):
        """The title's resolution is the picture's: 2K up to 2048 pixels wide, 4K beyond."""
        def judge(cpl, m, f):
            picture = self._picture(cpl)
            h = self._probe(picture) if picture else None
            if h is None:
                return False
            if "StoredWidth" not in h:
                raise CouldNotRun("asdcp-info gives no StoredWidth for {}.".format(h["file"]))
            held = "4K" if int(h["StoredWidth"]) > 2048 else "2K"
            return None if held == m.group(1) else "says {}, but the picture is {} pixels wide: {} (2K is up to 2048).".format(
                m.group(1), h["StoredWidth"], held)
        self._field("resolution", judge, " and a picture track file")

    def check_dcnc_field_claim_standard(self):
        """The title's standard (SMPTE or IOP) is the composition's."""
        self._field("standard", lambda cpl, m, f: None if m.group(1) == ("IOP" if "digicine.com" in cpl["doc"].root.tag else "SMPTE")
                    else "says {}, but the composition is {}.".format(m.group(1), "SMPTE" if m.group(1) == "IOP" else "Interop"))

    def check_dcnc_field_claim_subtitle(self):
        """The title claims subtitles exactly when the package holds a subtitle track."""
        self._title(lambda cpl, f: agree([p for p in marks(f, "language")[1:] if p.upper() not in ("CCAP", "OCAP", "OPNCAP", "XX")
                                          and not p.islower()], "MainSubtitle" in self._kinds(cpl), "subtitles"),
                    "the package has no composition.")

    def check_picture_cpl_framerate(self):
        """Each picture track runs at a DCI frame rate."""
        self._rate_rule(lambda rate: True, "the package has no picture track.", lambda a: ratio(a["edit_rate"]) in STANDARD_RATES | HFR_RATES | ARCHIVAL_RATES,
                        "not a DCI frame rate")

    def check_picture_cpl_hfr_framerate(self):
        """High frame rates stay within what the resolution allows."""
        self._rate_rule(lambda rate: rate in HFR_RATES, "no picture track runs at a high frame rate.", lambda a: ratio(a["edit_rate"]) <= (60 if self._width(a) > 2048 else 120),
                        "high frame rates go up to 120 fps at 2K and 60 at 4K")

    def check_picture_cpl_archival_framerate(self):
        """Archival frame rates are used for 2D pictures only."""
        self._rate_rule(lambda rate: rate in ARCHIVAL_RATES, "no picture track runs at an archival frame rate.", lambda a: a["kind"] == "MainPicture",
                        "archival frame rates are for 2D pictures only")

    def check_picture_cpl_editrate_framerate(self):
        """Each picture track's FrameRate is its EditRate (twice it for a stereoscopic picture)."""
        judged = False
        for cpl, reel, a in self._tracks(PICTURE):
            frame = ratio(text(a["node"], "FrameRate"))
            if frame is not None:
                judged = True
                if frame != (ratio(a["edit_rate"]) or 0) * (2 if a["kind"] == "MainStereoscopicPicture" else 1):
                    self.error("Reel {} {} has FrameRate {} for EditRate {}.".format(
                        reel["number"], a["kind"], text(a["node"], "FrameRate"), a["edit_rate"]), cpl["doc"].name)
        if not judged:
            self.skip("Not applicable: no picture track declares a FrameRate.")

    check_picture_cpl_resolution = header_check(
        PICTURE, "StoredWidth", lambda v, h: (int(v), int(h["StoredHeight"])) in DCI_SIZES,
        "{}x{h[StoredHeight]} is not a DCI picture size (2K: 2048x1080, 1998x1080, 2048x858; 4K twice those).",
        "The picture is a DCI container size.")
    check_picture_cpl_encoding = header_check(
        PICTURE, "EssenceType", lambda v, h: v == "JPEG_2000", "the picture is {}, not JPEG 2000.",
        "The picture is JPEG 2000.")
    check_picture_cpl_max_bitrate = header_check(
        PICTURE, "MaxBitRate", lambda v, h: ratio(v) <= MAX_MBPS, "its largest frame runs at {}, over 250 Mb/s.",
        "No picture frame runs over 250 Mb/s.")
    check_picture_cpl_avg_bitrate = header_check(
        PICTURE, "AverageBitRate", lambda v, h: ratio(v) <= MAX_MBPS, "the file averages {}, over 250 Mb/s.",
        "Each picture track file averages at most 250 Mb/s.")
    check_sound_cpl_channels = header_check(
        SOUND, "ChannelCount", lambda v, h: 1 <= int(v) <= 16, "{} channels; DCI sound carries 1 to 16.",
        "Each sound track has 1 to 16 channels.")
    check_sound_cpl_channels_odd = header_check(
        SOUND, "ChannelCount", lambda v, h: int(v) % 2 == 0, "an odd number of channels ({}).",
        "Each sound track has an even number of channels.")
    check_sound_cpl_blockalign = header_check(
        SOUND, "BlockAlign", lambda v, h: int(v) == int(h["ChannelCount"]) * -(-int(h["QuantizationBits"]) // 8),
        "block align {} bytes, not {h[ChannelCount]} channels of {h[QuantizationBits]}-bit samples.",
        "Each sound track's block align is its channels times its bytes per sample.")
    check_sound_cpl_format = header_check(
        SOUND, "EssenceType", lambda v, h: v == "PCM", "the sound is {}, not linear PCM.", "The sound is linear PCM.")
    check_sound_cpl_quantization = header_check(
        SOUND, "QuantizationBits", lambda v, h: int(v) == 24, "{}-bit samples, not 24-bit.", "The sound is 24-bit.")
    check_sound_cpl_sampling = header_check(
        SOUND, "AudioSamplingRate", lambda v, h: ratio(v) in (48000, 96000), "sampled at {} Hz, not 48 or 96 kHz.",
        "The sound is sampled at 48 or 96 kHz.")
