#!/bin/sh
# Stand-in for the game: notes each start in played.txt beside it and exits.
date >> "$(dirname "$0")/played.txt"
