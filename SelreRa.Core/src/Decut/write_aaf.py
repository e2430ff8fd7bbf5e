"""Writes a conformed timeline as an AAF with pyaaf2.

Usage: write_aaf.py REQUEST.json OUT.aaf

The request holds the title, the rate ({"num", "den"}), the frame count, the
files (each with its path and its ffprobe json) and the clips (record start and
end, the file's index, and the source in and out, in frames).  Each file is
linked where it lies (an AMA link described by its probe); the clips are laid
on one picture track in record order, with filler in the gaps.

Exit 3: some files cannot be linked; stderr then holds a json list of
{"file", "reason"}.
"""
import json
import sys
from fractions import Fraction

import aaf2


def master_of(mobs):
    for m in mobs:
        if type(m).__name__ == "MasterMob":
            return m
    raise ValueError("no master mob was made")


def picture_slot(mob):
    for slot in mob.slots:
        if slot.media_kind == "Picture":
            return slot.slot_id
    raise ValueError("no picture stream")


def main(req_path, out_path):
    with open(req_path, encoding="utf-8") as fh:
        req = json.load(fh)
    rate = Fraction(req["fps"]["num"], req["fps"]["den"])
    errors = []
    with aaf2.open(out_path, "w") as f:
        linked = []
        for entry in req["files"]:
            try:
                master = master_of(f.content.create_ama_link(entry["path"], entry["probe"]))
                linked.append((master, picture_slot(master)))
            except Exception as e:  # any file pyaaf2 cannot link is named, not fatal here
                errors.append({"file": entry["path"], "reason": str(e) or type(e).__name__})
                linked.append(None)
        if errors:
            sys.stderr.write(json.dumps(errors))
            return 3

        comp = f.create.CompositionMob(req.get("title") or "Conform")
        f.content.mobs.append(comp)
        slot = comp.create_timeline_slot(rate)
        seq = f.create.Sequence(media_kind="picture")
        slot.segment = seq
        at = 0
        for clip in sorted(req["clips"], key=lambda c: c["start"]):
            if clip["start"] > at:
                seq.components.append(f.create.Filler("picture", clip["start"] - at))
            master, slot_id = linked[clip["file"]]
            length = clip["end"] - clip["start"]
            seq.components.append(master.create_source_clip(slot_id=slot_id, start=clip["in"], length=length))
            at = clip["end"]
        if req.get("frames", 0) > at:
            seq.components.append(f.create.Filler("picture", req["frames"] - at))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1], sys.argv[2]))
