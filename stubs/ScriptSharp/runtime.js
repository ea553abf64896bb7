// Script# runtime stand-in
