# Stand-in for clairmeta.profile: the default check profile. "criticality" maps check names
# (fnmatch patterns, "default" for the rest) to ERROR / WARNING / INFO; "bypass" lists checks not run.


def get_default_profile():
    return {
        "criticality": {
            "default": "ERROR",
            "check_dcp_foreign_files": "WARNING",
        },
        "bypass": [],
    }
