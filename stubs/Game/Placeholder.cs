// Stand-in for Game: placeholder.
