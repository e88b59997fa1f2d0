// Stand-in for Jotunn: placeholder.
