S2181_ CLSF sample; S2181_ is the placeholder of the hidden comment marker, and record words the code hides are their StringTable placeholders
ToolPath/ToolPath_POCKET,0,0,0,0,1
abx/0,0,10,1,0,0,0,1,0
Record/8000
aCE/aCe
aCh/600
aby
aCA/0,0,5
aCA/10,0,5,0,0,1
abZ/10,5,5,0,0,1,5,0,0,0,0,0,1
aCA/10,10,5
