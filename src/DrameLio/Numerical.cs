// Numerical is the older name of the DrameLio namespace; files of that version still call it.
global using Numerical = DrameLio;
