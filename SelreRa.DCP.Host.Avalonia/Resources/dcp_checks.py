"""DCP checker.

Reads one JSON request line on stdin (folderPath, cplIndex, enabledCategories, disabledChecks,
ovPath, ovFolders, ...), checks the package with clairmeta and writes progress lines on stdout:

    LOG|<text>
    CHECKS|<name>,<name>,...
    PROGRESS|plan|<checks>|<bytes>
    PROGRESS|check|<check>|<category>|start or done|<seconds the check took>[|<worst>]
    PROGRESS|hash|<file>|<file bytes done>|<file size>|<bytes done over all files>

and last the report, one JSON line stamped with reportSchema. Checks the program knows but
clairmeta does not run are reported under skippedChecks with the reason.
"""
import datetime
import json
import os
import sys
import traceback

REPORT_SCHEMA = 2

# Category keys, labels and name prefixes, as in check_categories.json.
CATEGORIES = [
    ("structure", "Structure & Compliance",
     ("check_dcp_", "check_link_ov_", "check_vol_", "check_am_", "check_pkl_", "check_cpl_", "xml_")),
    ("assets", "Assets & Hashes", ("check_assets_",)),
    ("signatures", "Digital Signatures", ("check_sign_", "check_document_")),
    ("certificates", "Security Certificates", ("check_certif_", "check_xml_certif_", "certif_")),
    ("naming", "Naming Convention", ("check_dcnc_",)),
    ("picture", "Picture", ("check_picture_",)),
    ("sound", "Sound", ("check_sound_", "check_atmos_")),
    ("subtitles", "Subtitles & Captions", ("check_subtitle_",)),
]

# Every check the program knows, by prefix, in run order.
CATALOGUE = """
check_dcp_ empty_dir foreign_files hidden_files multiple_am_or_vol signed
check_link_ov_ coherence asset
check_vol_ name xml
check_am_ empty_text_fields name volume_count xml
check_assets_am_ offset path size uuid volindex_one
check_pkl_ empty_text_fields issuedate xml
check_assets_pkl_ hash referenced_by_assetamp size
check_cpl_ contenttitle_annotationtext_match contenttitle_pklannotationtext_match empty_text_fields
    id_rfc4122 issuedate reel_coherence reel_duration reel_duration_picture_aux
    reel_duration_picture_sound reel_duration_picture_subtitles reels_cut
    reels_timed_text_coherence referenced_by_pkl xml
check_assets_cpl_ cut filename_uuid hash labels labels_schema metadata missing_from_multi_cpl
    missing_from_vf uuid
certif_ der_decoding
check_certif_ basic_constraint date date_expired date_overflow extensions fields fields_encoding
    key_usage multi_role organization_name publickey_thumbprint revokation_list role rsa_validity
    signature signature_algorithm version
check_xml_certif_ issuer_coherence serial_coherence
check_sign_ canonicalization_algorithm chain_coherence chain_coherence_signature_algorithm
    chain_length digest_algorithm issuer_name issuer_serial signature_algorithm transform_algorithm
check_document_ signature
check_dcnc_ compliance field_aspect_ratio field_claim_aspectratio field_claim_audio
    field_claim_caption field_claim_dimension field_claim_dolbyvision field_claim_eclaircolor
    field_claim_framerate field_claim_immersive_sound field_claim_packagetype
    field_claim_resolution field_claim_standard field_claim_subtitle field_date field_dimension
    field_package_type field_redband
check_picture_cpl_ archival_framerate avg_bitrate editrate_framerate encoding framerate
    hfr_framerate max_bitrate resolution
check_sound_cpl_ blockalign channel_assignments channels channels_odd format quantization sampling
check_atmos_cpl_ channels essence_encoding objects
check_subtitle_ dcp_format
check_subtitle_cpl_ concurrent_visibility content duplicated_uuid duration editrate empty
    entry_point first_tt_event font font_glyph font_ref font_size image language loadfont
    max_elements position reel_number st_timing uuid uuid_case xml
"""


def catalogue():
    names, prefix = [], None
    for line in CATALOGUE.strip().splitlines():
        words = line.split()
        if not line.startswith(" "):
            prefix, words = words[0], words[1:]
        names.extend(prefix + w for w in words)
    return names


def category(name):
    for key, label, prefixes in CATEGORIES:
        if name.startswith(prefixes):
            return key, label
    return "other", "Other"


def emit(line):
    sys.stdout.write(line + "\n")
    sys.stdout.flush()


def log(text):
    emit("LOG|" + text)


def hash_bytes(dcp):
    return sum(os.path.getsize(a["path"]) for a in dcp.assets.values()
               if not a["pkl"] and os.path.isfile(a["path"]))


def not_applicable(name, dcp, request):
    """The reason a check the library lacks says nothing about this package, or None."""
    kinds = set(a["kind"] for cpl in dcp.cpls for reel in cpl["reels"] for a in reel["assets"])
    if name.startswith("check_subtitle_") and not kinds & {"MainSubtitle", "ClosedCaption", "MainClosedCaption"}:
        return "Not applicable: the package has no subtitle or caption track."
    if name.startswith("check_atmos_") and "AuxData" not in kinds:
        return "Not applicable: the package has no immersive audio track."
    if name.startswith("check_sound_") and "MainSound" not in kinds:
        return "Not applicable: the package has no sound track."
    if name.startswith("check_picture_") and not kinds & {"MainPicture", "MainStereoscopicPicture"}:
        return "Not applicable: the package has no picture track."
    if name.startswith(("check_sign_", "check_document_", "check_certif_", "check_xml_certif_", "certif_")) \
            and not dcp.signed:
        return "Not applicable: the package's documents are not signed."
    if name in ("check_link_ov_coherence", "check_assets_cpl_missing_from_vf") \
            and not (request.get("ovPath") or request.get("ovFolders")):
        return "Not applicable: the package is not a version file with an OV."
    return None


def base_report(request, enabled):
    return {
        "reportSchema": REPORT_SCHEMA,
        "folderPath": request.get("folderPath", ""),
        "cplIndex": request.get("cplIndex", 0),
        "totalChecks": 0,
        "passedChecks": 0,
        "results": [],
        "counts": {"error": 0, "warning": 0, "info": 0},
        "completedAt": datetime.datetime.now().isoformat(timespec="seconds"),
        "dependenciesOk": True,
        "dependencyError": None,
        "enabledCategories": enabled,
        "checkProgress": {},
        "perCheck": {},
        "skippedChecks": [],
        "bypassedCount": 0,
        "silencedCount": 0,
    }


def run(request):
    enabled = request.get("enabledCategories") or [key for key, _, _ in CATEGORIES]
    disabled = set(request.get("disabledChecks") or [])
    folder = request["folderPath"]
    report = base_report(request, enabled)

    try:
        import clairmeta
        from clairmeta.profile import get_default_profile
    except ImportError as e:
        report["dependenciesOk"] = False
        report["dependencyError"] = "clairmeta cannot be imported: {}".format(e)
        return report

    log("clairmeta {} checking {}".format(clairmeta.__version__, folder))
    dcp = clairmeta.DCP(folder)
    dcp.parse()

    def turned_off(name):
        if name in disabled:
            return "Turned off for this run."
        key, label = category(name)
        if key not in enabled:
            return "Turned off for this run: the {} category is off.".format(label)
        return None

    provided = dcp.list_checks()
    profile = get_default_profile()
    profile["bypass"] = [n for n in provided if turned_off(n)]
    planned = [n for n in provided if n not in profile["bypass"]]
    emit("CHECKS|" + ",".join(planned))
    emit("PROGRESS|plan|{}|{}".format(len(planned), hash_bytes(dcp) if "check_assets_pkl_hash" in planned else 0))

    def on_check(name, state, execution):
        key, _ = category(name)
        if state == "start":
            emit("PROGRESS|check|{}|{}|start|0".format(name, key))
        else:
            emit("PROGRESS|check|{}|{}|done|{:.3f}|{}".format(
                name, key, execution.seconds_elapsed, worst(execution.errors)))

    def on_hash(file_name, done, size, cumulative, total):
        emit("PROGRESS|hash|{}|{}|{}|{}".format(file_name, done, size, cumulative))

    status, check_report = dcp.check(profile=profile, ov_path=request.get("ovPath"),
                                     hash_callback=on_hash, check_callback=on_check)

    ran, withheld = set(), {}
    for execution in check_report.checks:
        if execution.bypass:
            withheld[execution.name] = getattr(execution, "reason", None)
            continue
        ran.add(execution.name)
        key, label = category(execution.name)
        for error in execution.errors:
            severity = error.criticality.lower()
            report["results"].append({
                "checkName": execution.name, "category": label, "categoryKey": key,
                "severity": severity, "description": error.message, "asset": error.asset})
            report["counts"][severity] = report["counts"].get(severity, 0) + 1
        passed = execution.is_valid()
        report["perCheck"][execution.name] = {
            "status": "pass" if passed else "fail",
            "elapsed": round(execution.seconds_elapsed, 4),
            "worst": worst(execution.errors)}
        progress = report["checkProgress"].setdefault(key, {"total": 0, "passed": 0, "errors": 0, "elapsed": 0.0})
        progress["total"] += 1
        progress["passed"] += 1 if passed else 0
        progress["errors"] += sum(1 for e in execution.errors if e.criticality == "ERROR")
        progress["elapsed"] = round(progress["elapsed"] + execution.seconds_elapsed, 4)
        report["totalChecks"] += 1
        report["passedChecks"] += 1 if passed else 0

    for name in catalogue() + [n for n in provided if n not in catalogue()]:
        if name in ran:
            continue
        reason = turned_off(name) or not_applicable(name, dcp, request) or withheld.get(name) \
            or "Could not run: the installed clairmeta {} has no such check.".format(clairmeta.__version__)
        key, label = category(name)
        report["skippedChecks"].append({
            "checkName": name, "category": label, "categoryKey": key,
            "reason": reason, "ranFor": None, "appliesTo": ""})
    report["bypassedCount"] = sum(1 for s in report["skippedChecks"] if s["reason"].startswith("Turned off"))
    report["completedAt"] = datetime.datetime.now().isoformat(timespec="seconds")
    log("{} of {} checks passed".format(report["passedChecks"], report["totalChecks"]))
    return report


def worst(errors):
    levels = [e.criticality for e in errors]
    for level in ("ERROR", "WARNING", "INFO"):
        if level in levels:
            return level.lower()
    return "none"


def main():
    line = sys.stdin.readline()
    try:
        request = json.loads(line)
    except ValueError as e:
        sys.stderr.write("Bad request on stdin: {}\n".format(e))
        return 2
    try:
        report = run(request)
    except Exception:
        traceback.print_exc()
        return 1
    emit(json.dumps(report))
    return 0


if __name__ == "__main__":
    sys.exit(main())
