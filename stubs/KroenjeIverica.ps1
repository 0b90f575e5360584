# Placeholder: the program's own script, not part of these sources. The build copies this file
# beside SolviFen.exe; put the real KroenjeIverica.ps1 in its place.
