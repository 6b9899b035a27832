#!/bin/sh
# Prints a project for the TIA Portal stand-in: a PLC, then an HMI device whose WinCC Unified software
# holds a first screen and Screen_100Objects with DynamicObject_1 to DynamicObject_100.
echo '<TiaPortal><Project Name="Plant">'
echo '<Device Name="PLC_1"><DeviceItem Name="PLC_1"><PlcSoftware Name="PLC_1"/></DeviceItem></Device>'
echo '<Device Name="HMI_1"><DeviceItem Name="HMI_1.IE1"/><DeviceItem Name="HMI_RT_1"><HmiSoftware Name="HMI_RT_1">'
echo '<HmiScreen Name="Screen_1" Width="1920"/><HmiScreen Name="Screen_100Objects" Width="1920">'
echo '<ScriptDynamization PropertyName="BackColor" Async="false" GlobalDefinitionAreaScriptCode="" ScriptCode="return 0;"/>'
echo '<TagDynamization PropertyName="Visible" Tag="Tag_1"/>'
for i in $(seq 1 100); do
    if [ $((i % 2)) -eq 0 ]; then class=HmiCircle; else class=HmiRectangle; fi
    echo "<$class Name=\"DynamicObject_$i\" Left=\"$((i * 17 % 1700))\" Top=\"$((i * 29 % 1000))\" Width=\"$((50 + i % 7 * 25))\" BackColor=\"#$(printf '%02X' $((i * 2)))80FF\"/>"
done
echo '</HmiScreen></HmiSoftware></DeviceItem></Device></Project></TiaPortal>'
