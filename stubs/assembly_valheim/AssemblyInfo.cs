// Stand-in for assembly_valheim: placeholder.
