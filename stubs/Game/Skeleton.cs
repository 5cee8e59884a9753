// Stand-in for the game's assembly: skeleton.
