S2181_ CLSF sample; S2181_ is the placeholder of the hidden comment marker, and record words the code hides are their StringTable placeholders
TOOLPATH/TOOLPATH_POCKET,0,0,0,0,1
ABX/0,0,10,1,0,0,0,1,0
Record/8000
ACE/ACE
ACH/600
ABY
ACA/0,0,5
ACA/10,0,5,0,0,1
ABZ/10,5,5,0,0,1,5,0,0,0,0,0,1
ACA/10,10,5
