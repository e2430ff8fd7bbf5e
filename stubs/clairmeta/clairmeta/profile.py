# Stand-in for clairmeta.profile: the default check profile. "criticality" maps check names
# (fnmatch patterns, "default" for the rest) to ERROR / WARNING / INFO; "bypass" lists checks not run.


def get_default_profile():
    return {
        "criticality": {
            "default": "ERROR",
            "check_dcp_foreign_files": "WARNING",
            # The package plays as it stands: folder tidiness, unsigned documents, empty or differing
            # descriptive text, the title's naming, an odd channel count.
            "check_dcp_empty_dir": "WARNING",
            "check_dcp_hidden_files": "WARNING",
            "check_dcp_signed": "WARNING",
            "check_*_empty_text_fields": "WARNING",
            "check_cpl_contenttitle_*": "WARNING",
            "check_dcnc_*": "WARNING",
            "check_sound_cpl_channels_odd": "WARNING",
        },
        "bypass": [],
    }
