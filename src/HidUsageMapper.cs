/// <summary>
/// Classifies an input control, given as a usage page number and a usage number, as an axis, a
/// button or a hat switch, and says which pages count as mappable or as input pages. The top-level
/// methods switch on the page and pass the usage to a nested static class for that page. The
/// generic desktop class tests contiguous enum ranges. The simulation, game and consumer classes
/// test explicit case lists. Every usage on the button page is a button without any lookup, and no
/// method keeps state or needs a call order.
/// </summary>
class HidUsageMapper {
/// <summary>
/// These page numbers must stay compile-time constants, because IsAxisUsage and IsButtonUsage use
/// them as case labels.
/// </summary>
public const ushort GenericDesktopPage=1;
public const ushort SimulationPage=2;
public const ushort GamePage=5;
public const ushort ButtonPage=9;
public const ushort ConsumerPage=12;
/// <summary>
/// Routes the usage to the test for its page and returns that result. The button page has no case,
/// so it reaches default and is never an axis: page 9, usage 1 gives false. Page 1, usage 0x30 goes
/// to GenericDesktop.IsAxis and gives true.
/// </summary>
public static bool IsAxisUsage(ushort usagePage,ushort usage){
switch(usagePage){
case GenericDesktopPage:
 return GenericDesktop.IsAxis(usage);
case SimulationPage:
 return SimulationControls.IsSimulationAxis(usage);
case GamePage:
 return GameControls.IsGameAxis(usage);
// The consumer branch calls NoAxisUsage, which returns false for every usage, so nothing on this
// page is reported as an axis.
case ConsumerPage:
 return ConsumerControls.NoAxisUsage(usage);
default:
 return false;
}
}
/// <summary>
/// Mirrors IsAxisUsage but adds the button page. A usage can go to both methods, and within the
/// shown tables no usage is reported as both an axis and a button.
/// </summary>
public static bool IsButtonUsage(ushort usagePage,ushort usage){
switch(usagePage){
case GenericDesktopPage:
 return GenericDesktop.IsButton(usage);
case SimulationPage:
 return SimulationControls.IsSimulationButton(usage);
case GamePage:
 return GameControls.IsGameButton(usage);
// Any usage on the button page counts as a button, including 0, with no range check, so page 9,
// usage 500 returns true.
case ButtonPage:
 return true;
case ConsumerPage:
 return ConsumerControls.IsConsumerButton(usage);
default:
 return false;
}
}
/// <summary>
/// Accepts only pages 1, 2 and 5. The button page (9) and consumer page (12) return false even
/// though IsButtonUsage accepts usages on them.
/// </summary>
public static bool IsMappablePage(ushort usagePage){
if(usagePage==GenericDesktopPage||usagePage==SimulationPage||usagePage==GamePage){
return true;
}
return false;
}
/// <summary>
/// Accepts pages 9, 12, 2 and 5, so simulation and game pages pass both this test and
/// IsMappablePage. The generic desktop page (1) returns false here but true in IsMappablePage.
/// </summary>
public static bool IsInputPage(ushort usagePage){
if(usagePage==ButtonPage||usagePage==ConsumerPage||usagePage==SimulationPage||usagePage==GamePage){
return true;
}
return false;
}
/// <summary>
/// Only page 1 with usage 0x39 matches. The hat switch falls outside both GenericDesktop.IsAxis and
/// GenericDesktop.IsButton, so callers have to ask for it through this method.
/// </summary>
public static bool IsHatSwitchUsage(ushort usagePage,ushort usage){
if(usagePage!=GenericDesktopPage){
return false;
}
return usage==(ushort)GenericDesktop.GenericDesktopUsage.HatSwitch;
}
/// <summary>
/// Holds the generic desktop page tests. Each test compares the usage with enum values cast to
/// ushort, so the enum values below control the results directly.
/// </summary>
[Rewired.CustomObfuscation(rename=false)][Rewired.CustomClassObfuscation(renamePrivateMembers=true,renamePubIntMembers=false)]public static class GenericDesktop {
/// <summary>
/// Returns true for usages 4, 5 and 8 and false for every other value, including the keyboard (6)
/// and mouse (2) usages.
/// </summary>
public static bool IsJoystick(ushort usage){
switch(usage){
case (ushort)GenericDesktopUsage.Joystick:
case (ushort)GenericDesktopUsage.Gamepad:
case (ushort)GenericDesktopUsage.MultiAxisController:
return true;
}
return false;
}
/// <summary>
/// The first check rejects anything outside 0x30..0x46 cheaply. The second accepts two sub-ranges,
/// 0x30..0x38 (X through Wheel) and 0x40..0x46 (Vx through Vno). This leaves out the gap
/// 0x39..0x3f. Example: Start (0x3d) passes the first check, fails both sub-ranges and returns
/// false. Rz (0x35) returns true.
/// </summary>
public static bool IsAxis(ushort usage){
if(usage<(ushort)GenericDesktopUsage.X||usage>(ushort)GenericDesktopUsage.Vno) {
return false;
}
if((usage>=(ushort)GenericDesktopUsage.X&&usage<=(ushort)GenericDesktopUsage.Wheel)||(usage>=(ushort)GenericDesktopUsage.Vx&&usage<=(ushort)GenericDesktopUsage.Vno)) {
return true;
}
return false;
}
/// <summary>
/// The first check bounds the usage to 0x3d..0x93. The second accepts only Start (0x3d), Select
/// (0x3e) and the four D-pad usages 0x90..0x93. Example: SystemControl (0x80) lies within the
/// bounds but matches none of these, so it returns false.
/// </summary>
public static bool IsButton(ushort usage){
if(usage<(ushort)GenericDesktopUsage.Start||usage>(ushort)GenericDesktopUsage.DPadLeft) {
return false;
}
if(usage==(ushort)GenericDesktopUsage.Start||usage==(ushort)GenericDesktopUsage.Select||(usage>=(ushort)GenericDesktopUsage.DPadUp&&usage<=(ushort)GenericDesktopUsage.DPadLeft)) {
return true;
}
return false;
}
/// <summary>
/// IsAxis and IsButton compare against members of this enum as numeric bounds. Renumbering or
/// reordering the X..Wheel, Vx..Vno, Start/Select or DPad members changes which usages they accept.
/// </summary>
public enum GenericDesktopUsage : ushort{
Undefined=0,
Pointer=1,
Mouse=2,
Reserved3=3,
Joystick=4,
Gamepad=5,
Keyboard=6,
Keypad=7,
MultiAxisController=8,
Tablet=9,
/// <summary>
/// X through Wheel must stay contiguous from 0x30 to 0x38, because IsAxis accepts the whole span
/// between them.
/// </summary>
X=0x30,
Y=0x31,
Z=0x32,
Rx=0x33,
Ry=0x34,
Rz=0x35,
Slider=0x36,
Dial=0x37,
Wheel=0x38,
/// <summary>
/// HatSwitch sits just past Wheel and before Vx, which keeps it out of both axis sub-ranges.
/// </summary>
HatSwitch=0x39,
CountedBuffer=0x3a,
ByteCount=0x3b,
MotionWakeup=0x3c,
/// <summary>
/// Start is the lower bound of IsButton, so any usage below 0x3d is rejected before the exact
/// matches are tried.
/// </summary>
Start=0x3d,
Select=0x3e,
/// <summary>
/// Vx through Vno, 0x40..0x46, form the second axis sub-range. Vno is also the upper bound of the
/// first check in IsAxis.
/// </summary>
Vx=0x40,
Vy=0x41,
Vz=0x42,
Vbrx=0x43,
Vbry=0x44,
Vbrz=0x45,
Vno=0x46,
SystemControl=0x80,
SystemPowerDown=0x81,
SystemSleep=0x82,
SystemWakeUp=0x83,
SystemContextMenu=0x84,
SystemMainMenu=0x85,
SystemAppMenu=0x86,
SystemMenuHelp=0x87,
SystemMenuExit=0x88,
SystemMenuSelect=0x89,
SystemMenuRight=0x8a,
SystemMenuLeft=0x8b,
SystemMenuUp=0x8c,
SystemMenuDown=0x8d,
SystemColdRestart=0x8e,
SystemWarmRestart=0x8f,
/// <summary>
/// DPadUp..DPadLeft form the button sub-range, and DPadLeft is the upper bound in IsButton. The
/// System usages above 0x93 are never buttons.
/// </summary>
DPadUp=0x90,
DPadDown=0x91,
DPadRight=0x92,
DPadLeft=0x93,
SystemDock=0xa0,
SystemUndock=0xa1,
SystemSetup=0xa2,
SystemBreak=0xa3,
SystemDebugMenu=0xa4,
SystemReservedA=0xa6,
SystemReservedB=0xa6,
SystemReservedC=0xa7,
SystemDisplayInvert=0xa8,
SystemReserved176=0xb0,
SystemReserved177=0xb1,
SystemReserved178=0xb2,
SystemReserved179=0xb3,
SystemReserved180=0xb4,
SystemReserved181=0xb5,
SystemReserved182=0xb6,
SystemReserved183=0xb7,
}
}
/// <summary>
/// Holds the simulation page tests. They use explicit case lists rather than ranges because axis
/// and button usages are interleaved in this enum.
/// </summary>
public static class SimulationControls {
/// <summary>
/// Returns true for 24 listed usages. Example: Autopilot (0xb3) sits between AntiTorque (0xb2) and
/// Collective (0xb5) but is not listed, so it returns false here.
/// </summary>
public static bool IsSimulationAxis(ushort usage){
switch(usage){
case (ushort)SimulationUsage.Aileron:
case (ushort)SimulationUsage.AileronTrim:
case (ushort)SimulationUsage.AntiTorque:
case (ushort)SimulationUsage.Collective:
case (ushort)SimulationUsage.DiveBrake:
case (ushort)SimulationUsage.Elevator:
case (ushort)SimulationUsage.ElevatorTrim:
case (ushort)SimulationUsage.Rudder:
case (ushort)SimulationUsage.Throttle:
case (ushort)SimulationUsage.ToeBrake:
case (ushort)SimulationUsage.WingSweep:
case (ushort)SimulationUsage.Accelerator:
case (ushort)SimulationUsage.Brake:
case (ushort)SimulationUsage.Clutch:
case (ushort)SimulationUsage.Shifter:
case (ushort)SimulationUsage.Steering:
case (ushort)SimulationUsage.TurretDirection:
case (ushort)SimulationUsage.BarrelElevation:
case (ushort)SimulationUsage.DivePlane:
case (ushort)SimulationUsage.Ballast:
case (ushort)SimulationUsage.BicycleCrank:
case (ushort)SimulationUsage.HandleBars:
case (ushort)SimulationUsage.FrontFork:
case (ushort)SimulationUsage.RearBrake:
 return true;
default:
 return false;
}
}
/// <summary>
/// Returns true for nine listed usages. Together with IsSimulationAxis, every member of
/// SimulationUsage falls in exactly one of the two lists. Values outside 0xb0..0xd0 fall in
/// neither.
/// </summary>
public static bool IsSimulationButton(ushort usage){
switch(usage){
case (ushort)SimulationUsage.Autopilot:
case (ushort)SimulationUsage.ChaffRelease:
case (ushort)SimulationUsage.ElectronicCountermeasures:
case (ushort)SimulationUsage.FlightCommunications:
case (ushort)SimulationUsage.FlareRelease:
case (ushort)SimulationUsage.LandingGear:
case (ushort)SimulationUsage.Trigger:
case (ushort)SimulationUsage.WeaponsArm:
case (ushort)SimulationUsage.WingFlaps:
 return true;
default:
 return false;
}
}
/// <summary>
/// Values run without gaps from 0xb0 to 0xd0, 33 members. Adding one means placing it in one of the
/// two case lists, or it will count as neither an axis nor a button.
/// </summary>
public enum SimulationUsage : ushort{
Aileron=0xb0,
AileronTrim=0xb1,
AntiTorque=0xb2,
Autopilot=0xb3,
ChaffRelease=0xb4,
Collective=0xb5,
DiveBrake=0xb6,
ElectronicCountermeasures=0xb7,
Elevator=0xb8,
ElevatorTrim=0xb9,
Rudder=0xba,
Throttle=0xbb,
FlightCommunications=0xbc,
FlareRelease=0xbd,
LandingGear=0xbe,
ToeBrake=0xbf,
Trigger=0xc0,
WeaponsArm=0xc1,
WingFlaps=0xc2,
WingSweep=0xc3,
Accelerator=0xc4,
Brake=0xc5,
Clutch=0xc6,
Shifter=0xc7,
Steering=0xc8,
TurretDirection=0xc9,
BarrelElevation=0xca,
DivePlane=0xcb,
Ballast=0xcc,
BicycleCrank=0xcd,
HandleBars=0xce,
FrontFork=0xcf,
RearBrake=0xd0,
}
}
/// <summary>
/// Holds the consumer page tests. Only buttons are recognized on this page.
/// </summary>
public static class ConsumerControls {
/// <summary>
/// Ignores its argument and returns false for every usage.
/// </summary>
public static bool NoAxisUsage(ushort usage){
return false;
}
/// <summary>
/// Matches each usage against an explicit list. Declared members that are not listed return false,
/// for example ConsumerControl (0x01), Reserved54 (0x36) and Usage186 (0xba), as do values that are
/// not declared at all. Example: 0xcd (Usage205) returns true, and 0xcf returns false.
/// </summary>
public static bool IsConsumerButton(ushort usage){
switch(usage){
case (ushort)ConsumerUsage.Microphone:
case (ushort)ConsumerUsage.Headphone:
case (ushort)ConsumerUsage.GraphicEqualizer:
case (ushort)ConsumerUsage.Add10:
case (ushort)ConsumerUsage.Add100:
case (ushort)ConsumerUsage.AmPm:
case (ushort)ConsumerUsage.Reserved51:
case (ushort)ConsumerUsage.Reserved52:
case (ushort)ConsumerUsage.Reserved53:
case (ushort)ConsumerUsage.Power:
case (ushort)ConsumerUsage.Reset:
case (ushort)ConsumerUsage.Sleep:
case (ushort)ConsumerUsage.SleepAfter:
case (ushort)ConsumerUsage.SleepMode:
case (ushort)ConsumerUsage.IlluminationLevel:
case (ushort)ConsumerUsage.IlluminationUp:
case (ushort)ConsumerUsage.IlluminationDown:
case (ushort)ConsumerUsage.IlluminationReserved:
case (ushort)ConsumerUsage.MediaSelect:
case (ushort)ConsumerUsage.Usage97:
case (ushort)ConsumerUsage.MediaPause:
case (ushort)ConsumerUsage.Usage99:
case (ushort)ConsumerUsage.MediaFastForward:
case (ushort)ConsumerUsage.MediaRewind:
case (ushort)ConsumerUsage.MediaNext:
case (ushort)ConsumerUsage.Play:
case (ushort)ConsumerUsage.Pause:
case (ushort)ConsumerUsage.Record:
case (ushort)ConsumerUsage.FastForward:
case (ushort)ConsumerUsage.Rewind:
case (ushort)ConsumerUsage.Stop:
case (ushort)ConsumerUsage.Eject:
case (ushort)ConsumerUsage.RandomPlay:
case (ushort)ConsumerUsage.Repeat:
case (ushort)ConsumerUsage.Slow:
case (ushort)ConsumerUsage.Reserved140:
case (ushort)ConsumerUsage.Reserved141:
case (ushort)ConsumerUsage.Reserved142:
case (ushort)ConsumerUsage.Reserved143:
case (ushort)ConsumerUsage.Reserved144:
case (ushort)ConsumerUsage.Reserved145:
case (ushort)ConsumerUsage.Reserved146:
case (ushort)ConsumerUsage.Reserved147:
case (ushort)ConsumerUsage.Reserved148:
case (ushort)ConsumerUsage.Reserved149:
case (ushort)ConsumerUsage.Reserved150:
case (ushort)ConsumerUsage.Reserved151:
case (ushort)ConsumerUsage.Reserved152:
case (ushort)ConsumerUsage.Reserved153:
case (ushort)ConsumerUsage.Reserved154:
case (ushort)ConsumerUsage.Reserved155:
case (ushort)ConsumerUsage.Reserved156:
case (ushort)ConsumerUsage.Reserved157:
case (ushort)ConsumerUsage.Reserved158:
case (ushort)ConsumerUsage.AcPan:
case (ushort)ConsumerUsage.AcHome:
case (ushort)ConsumerUsage.AcBack:
case (ushort)ConsumerUsage.AcForward:
case (ushort)ConsumerUsage.AcStop:
case (ushort)ConsumerUsage.AcMenu:
case (ushort)ConsumerUsage.Usage177:
case (ushort)ConsumerUsage.Usage178:
case (ushort)ConsumerUsage.Usage179:
case (ushort)ConsumerUsage.Usage180:
case (ushort)ConsumerUsage.Usage181:
case (ushort)ConsumerUsage.Usage182:
case (ushort)ConsumerUsage.Usage183:
case (ushort)ConsumerUsage.Usage184:
case (ushort)ConsumerUsage.Usage185:
case (ushort)ConsumerUsage.Usage187:
case (ushort)ConsumerUsage.Usage188:
case (ushort)ConsumerUsage.Usage190:
case (ushort)ConsumerUsage.Usage192:
case (ushort)ConsumerUsage.Usage193:
case (ushort)ConsumerUsage.Usage194:
case (ushort)ConsumerUsage.Usage195:
case (ushort)ConsumerUsage.Usage196:
case (ushort)ConsumerUsage.Usage197:
case (ushort)ConsumerUsage.Usage198:
case (ushort)ConsumerUsage.Usage199:
case (ushort)ConsumerUsage.Usage200:
case (ushort)ConsumerUsage.Usage201:
case (ushort)ConsumerUsage.Usage202:
case (ushort)ConsumerUsage.Usage203:
case (ushort)ConsumerUsage.Usage204:
case (ushort)ConsumerUsage.Usage205:
case (ushort)ConsumerUsage.Usage206:
case (ushort)ConsumerUsage.Usage226:
case (ushort)ConsumerUsage.Usage229:
case (ushort)ConsumerUsage.Usage230:
case (ushort)ConsumerUsage.Usage231:
case (ushort)ConsumerUsage.Usage232:
case (ushort)ConsumerUsage.Usage233:
case (ushort)ConsumerUsage.Usage234:
case (ushort)ConsumerUsage.Usage240:
case (ushort)ConsumerUsage.Usage242:
case (ushort)ConsumerUsage.Usage243:
case (ushort)ConsumerUsage.Usage244:
case (ushort)ConsumerUsage.Usage245:
case (ushort)ConsumerUsage.Usage256:
case (ushort)ConsumerUsage.Usage258:
case (ushort)ConsumerUsage.Usage260:
case (ushort)ConsumerUsage.Usage262:
case (ushort)ConsumerUsage.Usage263:
case (ushort)ConsumerUsage.Usage264:
// Usage323 (0x143) appears out of numeric order. Case order has no effect on a switch, so it
// matches the same way wherever it sits.
case (ushort)ConsumerUsage.Usage323:
case (ushort)ConsumerUsage.Usage336:
case (ushort)ConsumerUsage.Usage337:
case (ushort)ConsumerUsage.Usage338:
case (ushort)ConsumerUsage.Usage339:
case (ushort)ConsumerUsage.Usage340:
case (ushort)ConsumerUsage.Usage341:
case (ushort)ConsumerUsage.Usage369:
case (ushort)ConsumerUsage.Usage370:
case (ushort)ConsumerUsage.Usage371:
case (ushort)ConsumerUsage.Usage372:
case (ushort)ConsumerUsage.Usage385:
case (ushort)ConsumerUsage.Usage386:
case (ushort)ConsumerUsage.Usage387:
case (ushort)ConsumerUsage.Usage388:
case (ushort)ConsumerUsage.Usage389:
case (ushort)ConsumerUsage.Usage390:
case (ushort)ConsumerUsage.Usage391:
case (ushort)ConsumerUsage.Usage392:
case (ushort)ConsumerUsage.Usage393:
case (ushort)ConsumerUsage.Usage394:
case (ushort)ConsumerUsage.Usage395:
case (ushort)ConsumerUsage.Usage396:
case (ushort)ConsumerUsage.Usage397:
case (ushort)ConsumerUsage.Usage398:
case (ushort)ConsumerUsage.Usage399:
case (ushort)ConsumerUsage.Usage400:
case (ushort)ConsumerUsage.Usage401:
case (ushort)ConsumerUsage.Usage402:
case (ushort)ConsumerUsage.Usage403:
case (ushort)ConsumerUsage.Usage404:
case (ushort)ConsumerUsage.Usage405:
case (ushort)ConsumerUsage.Usage406:
case (ushort)ConsumerUsage.Usage407:
case (ushort)ConsumerUsage.Usage408:
case (ushort)ConsumerUsage.Usage409:
case (ushort)ConsumerUsage.Usage410:
case (ushort)ConsumerUsage.Usage411:
case (ushort)ConsumerUsage.Usage412:
case (ushort)ConsumerUsage.Usage413:
case (ushort)ConsumerUsage.Usage414:
case (ushort)ConsumerUsage.Usage415:
case (ushort)ConsumerUsage.Usage416:
case (ushort)ConsumerUsage.Usage417:
case (ushort)ConsumerUsage.Usage418:
case (ushort)ConsumerUsage.Usage420:
case (ushort)ConsumerUsage.Usage421:
case (ushort)ConsumerUsage.Usage513:
case (ushort)ConsumerUsage.Usage514:
case (ushort)ConsumerUsage.Usage515:
case (ushort)ConsumerUsage.Usage516:
case (ushort)ConsumerUsage.Usage517:
case (ushort)ConsumerUsage.Usage518:
case (ushort)ConsumerUsage.Usage519:
case (ushort)ConsumerUsage.Usage520:
case (ushort)ConsumerUsage.Usage521:
case (ushort)ConsumerUsage.Usage538:
case (ushort)ConsumerUsage.Usage539:
case (ushort)ConsumerUsage.Usage540:
case (ushort)ConsumerUsage.Usage541:
case (ushort)ConsumerUsage.Usage542:
case (ushort)ConsumerUsage.Usage543:
case (ushort)ConsumerUsage.Usage544:
case (ushort)ConsumerUsage.Usage545:
case (ushort)ConsumerUsage.Usage546:
case (ushort)ConsumerUsage.Usage547:
case (ushort)ConsumerUsage.Usage548:
case (ushort)ConsumerUsage.Usage549:
case (ushort)ConsumerUsage.Usage550:
case (ushort)ConsumerUsage.Usage551:
case (ushort)ConsumerUsage.Usage552:
case (ushort)ConsumerUsage.Usage553:
case (ushort)ConsumerUsage.Usage554:
case (ushort)ConsumerUsage.Usage555:
case (ushort)ConsumerUsage.Usage556:
case (ushort)ConsumerUsage.Usage557:
case (ushort)ConsumerUsage.Usage558:
case (ushort)ConsumerUsage.Usage559:
case (ushort)ConsumerUsage.Usage560:
case (ushort)ConsumerUsage.Usage561:
case (ushort)ConsumerUsage.Usage562:
case (ushort)ConsumerUsage.Usage563:
case (ushort)ConsumerUsage.Usage564:
case (ushort)ConsumerUsage.Usage565:
case (ushort)ConsumerUsage.Usage566:
case (ushort)ConsumerUsage.Usage567:
case (ushort)ConsumerUsage.Usage568:
case (ushort)ConsumerUsage.Usage569:
case (ushort)ConsumerUsage.Usage570:
case (ushort)ConsumerUsage.Usage571:
case (ushort)ConsumerUsage.Usage572:
 return true;
default:
 return false;
}
}
/// <summary>
/// Most members are named UsageN, where N is the decimal form of the hex value, for example
/// Usage177 = 0xb1 = 177. Only members cited in IsConsumerButton count as buttons.
/// </summary>
public enum ConsumerUsage : ushort{
ConsumerControl=0x01,
NumericKeyPad=0x02,
ProgrammableButtons=0x03,
Microphone=0x20,
Headphone=0x21,
GraphicEqualizer=0x22,
Add10=0x30,
Add100=0x31,
AmPm=0x32,
Reserved51=0x33,
Reserved52=0x34,
Reserved53=0x35,
Reserved54=0x36,
Power=0x40,
Reset=0x41,
Sleep=0x42,
SleepAfter=0x43,
SleepMode=0x44,
IlluminationLevel=0x45,
IlluminationUp=0x46,
IlluminationDown=0x47,
IlluminationReserved=0x48,
MediaSelect=0x60,
Usage97=0x61,
MediaPause=0x62,
Usage99=0x63,
MediaFastForward=0x64,
MediaRewind=0x65,
MediaNext=0x66,
MediaPrevious=0x80,
Play=0x81,
Pause=0x82,
Record=0x83,
FastForward=0x84,
Rewind=0x85,
StopPlay=0x86,
Stop=0x87,
Eject=0x88,
RandomPlay=0x89,
Repeat=0x8a,
Slow=0x8b,
Reserved140=0x8c,
Reserved141=0x8d,
Reserved142=0x8e,
Reserved143=0x8f,
Reserved144=0x90,
Reserved145=0x91,
Reserved146=0x92,
Reserved147=0x93,
Reserved148=0x94,
Reserved149=0x95,
Reserved150=0x96,
Reserved151=0x97,
Reserved152=0x98,
Reserved153=0x99,
Reserved154=0x9a,
Reserved155=0x9b,
Reserved156=0x9c,
Reserved157=0x9d,
Reserved158=0x9e,
AcPan=0xa0,
AcHome=0xa1,
AcBack=0xa2,
AcForward=0xa3,
AcStop=0xa4,
AcMenu=0xb0,
Usage177=0xb1,
Usage178=0xb2,
Usage179=0xb3,
Usage180=0xb4,
Usage181=0xb5,
Usage182=0xb6,
Usage183=0xb7,
Usage184=0xb8,
Usage185=0xb9,
Usage186=0xba,
Usage187=0xbb,
Usage188=0xbc,
Usage189=0xbd,
Usage190=0xbe,
Usage191=0xbf,
Usage192=0xc0,
Usage193=0xc1,
Usage194=0xc2,
Usage195=0xc3,
Usage196=0xc4,
Usage197=0xc5,
Usage198=0xc6,
Usage199=0xc7,
Usage200=0xc8,
Usage201=0xc9,
Usage202=0xca,
Usage203=0xcb,
Usage204=0xcc,
Usage205=0xcd,
Usage206=0xce,
Usage224=0xe0,
Usage225=0xe1,
Usage226=0xe2,
Usage227=0xe3,
Usage228=0xe4,
Usage229=0xe5,
Usage230=0xe6,
Usage231=0xe7,
Usage232=0xe8,
Usage233=0xe9,
Usage234=0xea,
Usage240=0xf0,
Usage241=0xf1,
Usage242=0xf2,
Usage243=0xf3,
Usage244=0xf4,
Usage245=0xf5,
Usage256=0x100,
Usage257=0x101,
Usage258=0x102,
Usage259=0x103,
Usage260=0x104,
Usage261=0x105,
Usage262=0x106,
Usage263=0x107,
Usage264=0x108,
Usage336=0x150,
Usage337=0x151,
Usage338=0x152,
Usage339=0x153,
Usage340=0x154,
Usage341=0x155,
Usage352=0x160,
Usage353=0x161,
Usage354=0x162,
Usage355=0x163,
Usage356=0x164,
Usage357=0x165,
Usage358=0x166,
Usage359=0x167,
Usage360=0x168,
Usage361=0x169,
Usage362=0x16a,
Usage368=0x170,
Usage369=0x171,
Usage370=0x172,
Usage371=0x173,
Usage372=0x174,
Usage384=0x180,
Usage385=0x181,
Usage386=0x182,
Usage387=0x183,
Usage388=0x184,
Usage389=0x185,
Usage390=0x186,
Usage391=0x187,
Usage392=0x188,
Usage393=0x189,
Usage394=0x18a,
Usage395=0x18b,
Usage396=0x18c,
Usage397=0x18d,
Usage398=0x18e,
Usage399=0x18f,
Usage400=0x190,
Usage401=0x191,
Usage402=0x192,
Usage403=0x193,
Usage404=0x194,
Usage405=0x195,
Usage406=0x196,
Usage407=0x197,
Usage408=0x198,
Usage409=0x199,
Usage410=0x19a,
Usage411=0x19b,
Usage412=0x19c,
Usage413=0x19d,
Usage414=0x19e,
Usage415=0x19f,
Usage416=0x1a0,
Usage417=0x1a1,
Usage418=0x1a2,
/// <summary>
/// Declared between Usage418 and Usage420 but given its own explicit value, so its position does
/// not shift any neighbour.
/// </summary>
Usage323=0x143,
Usage420=0x1a4,
Usage421=0x1a5,
Usage512=0x200,
Usage513=0x201,
Usage514=0x202,
Usage515=0x203,
Usage516=0x204,
Usage517=0x205,
Usage518=0x206,
Usage519=0x207,
Usage520=0x208,
Usage521=0x209,
Usage538=0x21a,
Usage539=0x21b,
Usage540=0x21c,
Usage541=0x21d,
Usage542=0x21e,
Usage543=0x21f,
Usage544=0x220,
Usage545=0x221,
Usage546=0x222,
Usage547=0x223,
Usage548=0x224,
Usage549=0x225,
Usage550=0x226,
Usage551=0x227,
Usage552=0x228,
Usage553=0x229,
Usage554=0x22a,
Usage555=0x22b,
Usage556=0x22c,
Usage557=0x22d,
Usage558=0x22e,
Usage559=0x22f,
Usage560=0x230,
Usage561=0x231,
Usage562=0x232,
Usage563=0x233,
Usage564=0x234,
Usage565=0x235,
Usage566=0x236,
Usage567=0x237,
Usage568=0x238,
Usage569=0x239,
Usage570=0x23a,
Usage571=0x23b,
Usage572=0x23c,
/// <summary>
/// Equals the largest value a ushort can hold. No case list refers to it.
/// </summary>
ReservedMaximum=65535,
}
}
/// <summary>
/// Holds the game page tests. Both tests match explicit lists of adjacent values.
/// </summary>
public static class GameControls {
/// <summary>
/// The nine listed usages form the contiguous span 0x21..0x29. Example: 0x25 returns true, while
/// BatteryStrength (0x20) just below the span returns false.
/// </summary>
public static bool IsGameAxis(ushort usage){
switch(usage){
case (ushort)GameUsage.WirelessChannel:
case (ushort)GameUsage.WirelessId:
case (ushort)GameUsage.DiscoverWirelessControl:
case (ushort)GameUsage.SecurityCodeCharacterEntered:
case (ushort)GameUsage.SecurityCodeCharacterErased:
case (ushort)GameUsage.SecurityCodeCleared:
case (ushort)GameUsage.Reserved39:
case (ushort)GameUsage.Reserved40:
case (ushort)GameUsage.Reserved41:
 return true;
default:
 return false;
}
}
/// <summary>
/// The thirteen listed usages form the contiguous span 0x2a..0x36, right after the axis span, so
/// the two lists never overlap. Reserved55 (0x37) and later values return false.
/// </summary>
public static bool IsGameButton(ushort usage){
switch(usage){
case (ushort)GameUsage.Reserved42:
case (ushort)GameUsage.Reserved43:
case (ushort)GameUsage.Reserved44:
case (ushort)GameUsage.Reserved45:
case (ushort)GameUsage.Reserved46:
case (ushort)GameUsage.Reserved47:
case (ushort)GameUsage.Reserved48:
case (ushort)GameUsage.Reserved49:
case (ushort)GameUsage.Reserved50:
case (ushort)GameUsage.Reserved51:
case (ushort)GameUsage.Reserved52:
case (ushort)GameUsage.Reserved53:
case (ushort)GameUsage.Reserved54:
 return true;
default:
 return false;
}
}
/// <summary>
/// The values 0x38 and 0x3a..0xfffe are not declared. Any such usage matches neither game list, and
/// neither do GameControl3D, Pinball or GunDevice.
/// </summary>
public enum GameUsage : ushort{
GameControl3D=0x01,
Pinball=0x02,
GunDevice=0x03,
BatteryStrength=0x20,
WirelessChannel=0x21,
WirelessId=0x22,
DiscoverWirelessControl=0x23,
SecurityCodeCharacterEntered=0x24,
SecurityCodeCharacterErased=0x25,
SecurityCodeCleared=0x26,
Reserved39=0x27,
Reserved40=0x28,
Reserved41=0x29,
Reserved42=0x2a,
Reserved43=0x2b,
Reserved44=0x2c,
Reserved45=0x2d,
Reserved46=0x2e,
Reserved47=0x2f,
Reserved48=0x30,
Reserved49=0x31,
Reserved50=0x32,
Reserved51=0x33,
Reserved52=0x34,
Reserved53=0x35,
Reserved54=0x36,
Reserved55=0x37,
Reserved57=0x39,
ReservedMaximum=65535,
}
}
}
