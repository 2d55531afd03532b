; Example test program for the Trace32 stand-in (T32API): one Trace32 command a line.
TERM.OUT example test started
Data.Set 0x1000 %Long 1
TERM.OUT example test passed
