# Stand-in for the clairmeta DCP-checking library, which no registry these machines reach serves.
# It carries only what the program's checker script (dcp_checks.py) calls: DCP, its parse/list_checks/
# check, and clairmeta.profile.get_default_profile. The checks it has are real checks on the files.
from clairmeta.dcp import DCP

__version__ = "1.0.0+standin"
