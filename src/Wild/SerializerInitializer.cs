/*
 * Registers a magic number with Api, then one serializer factory per class, each paired with a
 * numeric id and a short tag string. The tags match the ClassType constants that the shown
 * serializers return from Type(): "SKS", "St", "Sp" and "S" belong to SketchSerializer,
 * SketchToolSerializer, SpaceShareSerializer and StringSerializer. SpaceShareSerializer writes a
 * nested serializer's Type() string into its data and later passes that string to
 * Api.CreateSerializer. For that reason, each tag here and the ClassType of the class its factory
 * builds are kept equal. Ids only increase down the list and leave a few gaps, and no id or tag is
 * used twice.
 */
#pragma warning disable 1591

using UnityEngine;
using Port;
using SimpleJSON;

namespace Wild
{
    public class SerializerInitializer
    {
        public static void Register()
        {
            // This runs once, ahead of every factory registration below; the value is passed to
            // Api as it stands.
            Api.RegisterSerializerMagic(692996615);

            // Each registration passes three things: a lambda that builds a new instance every
            // time it is invoked, the numeric id, and the tag.
            Api.RegisterSerializer(() =>
            {
                // Ids start at 1 with ARToolSerializer under "Ar".
                return new ARToolSerializer();
            }, 1, "Ar");
            Api.RegisterSerializer(() =>
            {
                return new AccordionGroupSerializer();
            }, 2, "Arg");
            Api.RegisterSerializer(() =>
            {
                return new AccordionRowSerializer();
            }, 3, "Ars");
            Api.RegisterSerializer(() =>
            {
                return new AccordionUISerializer();
            }, 4, "Aui");
            Api.RegisterSerializer(() =>
            {
                // "Tt" belongs to AnnotationToolSerializer, while TemplateToolSerializer takes
                // "Tts" (76), so a tag cannot be inferred from a class name.
                return new AnnotationToolSerializer();
            }, 5, "Tt");
            Api.RegisterSerializer(() =>
            {
                return new AudioManagerSerializer();
            }, 6, "Au");
            Api.RegisterSerializer(() =>
            {
                return new AudioSettingsSerializer();
            }, 7, "AUS");
            Api.RegisterSerializer(() =>
            {
                return new AvatarColorSerializer();
            }, 8, "Av");
            Api.RegisterSerializer(() =>
            {
                return new AvatarCustomizationSerializer();
            }, 9, "AvCS");
            Api.RegisterSerializer(() =>
            {
                return new BaseToolSerializer();
            }, 10, "Bt");
            Api.RegisterSerializer(() =>
            {
                // BoolSerializer "B", IntSerializer "I" (38) and StringSerializer "S" (73) have
                // one-letter tags. Every other tag has two to five characters.
                return new BoolSerializer();
            }, 11, "B");
            Api.RegisterSerializer(() =>
            {
                return new CalibrateToolSerializer();
            }, 12, "Ca");
            Api.RegisterSerializer(() =>
            {
                return new CameraToolSerializer();
            }, 13, "Cm");
            Api.RegisterSerializer(() =>
            {
                return new CentralMenuSerializer();
            }, 14, "CMS");
            Api.RegisterSerializer(() =>
            {
                return new ColliderCollectionSerializer();
            }, 15, "Cls");
            Api.RegisterSerializer(() =>
            {
                return new ColliderSerializer();
            }, 16, "Col");
            Api.RegisterSerializer(() =>
            {
                return new CollisionToolSerializer();
            }, 17, "Cl");
            // Id 18 is not assigned: CollisionToolSerializer takes 17 and ColorSerializer takes
            // 19.
            Api.RegisterSerializer(() =>
            {
                return new ColorSerializer();
            }, 19, "Co");
            Api.RegisterSerializer(() =>
            {
                return new ControllerModelSerializer();
            }, 20, "CDm");
            Api.RegisterSerializer(() =>
            {
                return new CursorSerializer();
            }, 21, "Cu");
            Api.RegisterSerializer(() =>
            {
                return new CustomAvatarDescSerializer();
            }, 22, "CAD");
            Api.RegisterSerializer(() =>
            {
                return new DesktopToolSerializer();
            }, 23, "Ds");
            Api.RegisterSerializer(() =>
            {
                return new DeviceModelSerializer();
            }, 24, "Dm");
            Api.RegisterSerializer(() =>
            {
                return new DeviceSerializer();
            }, 25, "De");
            Api.RegisterSerializer(() =>
            {
                return new DragToolSerializer();
            }, 26, "Dr");
            Api.RegisterSerializer(() =>
            {
                return new DropdownOptionSerializer();
            }, 27, "Dpo");
            Api.RegisterSerializer(() =>
            {
                return new DropdownSwitchSerializer();
            }, 28, "Dp");
            Api.RegisterSerializer(() =>
            {
                return new DynamicVCSerializer();
            }, 29, "Dyn");
            Api.RegisterSerializer(() =>
            {
                return new GeneralSettingsSerializer();
            }, 30, "GES");
            Api.RegisterSerializer(() =>
            {
                return new GrabSettingsSerializer();
            }, 31, "GAS");
            Api.RegisterSerializer(() =>
            {
                // GrabToolSerializer "Gr" and GrabitToolSerializer "Gt" (33) differ by one letter,
                // like several other tag pairs here.
                return new GrabToolSerializer();
            }, 32, "Gr");
            Api.RegisterSerializer(() =>
            {
                return new GrabitToolSerializer();
            }, 33, "Gt");
            Api.RegisterSerializer(() =>
            {
                return new GroupToolSerializer();
            }, 34, "Go");
            Api.RegisterSerializer(() =>
            {
                return new IdleToolSerializer();
            }, 35, "Id");
            Api.RegisterSerializer(() =>
            {
                return new InputSerializer();
            }, 36, "In");
            Api.RegisterSerializer(() =>
            {
                return new InspectToolSerializer();
            }, 37, "Ins");
            Api.RegisterSerializer(() =>
            {
                return new IntSerializer();
            }, 38, "I");
            Api.RegisterSerializer(() =>
            {
                return new ItemSpawnSerializer();
            }, 39, "It");
            Api.RegisterSerializer(() =>
            {
                return new KeyboardSerializer();
            }, 40, "Ke");
            Api.RegisterSerializer(() =>
            {
                return new LaserToolSerializer();
            }, 41, "Lp");
            Api.RegisterSerializer(() =>
            {
                return new LegacyAvatarDescSerializer();
            }, 42, "LAD");
            Api.RegisterSerializer(() =>
            {
                return new LibraryItemSerializer();
            }, 43, "Li");
            Api.RegisterSerializer(() =>
            {
                return new LoginManagerSerializer();
            }, 44, "LMS");
            Api.RegisterSerializer(() =>
            {
                // MainMenuSerializer is registered as "Ki", another tag that does not follow its
                // class name.
                return new MainMenuSerializer();
            }, 45, "Ki");
            Api.RegisterSerializer(() =>
            {
                return new MassitToolSerializer();
            }, 46, "Ma");
            Api.RegisterSerializer(() =>
            {
                return new MeasureSerializer();
            }, 47, "MES");
            Api.RegisterSerializer(() =>
            {
                return new MeasureToolSerializer();
            }, 48, "Mts");
            Api.RegisterSerializer(() =>
            {
                return new MeshHandleSerializer();
            }, 49, "Mh");
            Api.RegisterSerializer(() =>
            {
                return new MeshModSerializer();
            }, 50, "Mm");
            Api.RegisterSerializer(() =>
            {
                return new OculusControllerModelSerializer();
            }, 51, "OCm");
            Api.RegisterSerializer(() =>
            {
                return new PaintSerializer();
            }, 52, "PAS");
            Api.RegisterSerializer(() =>
            {
                return new PaintToolSerializer();
            }, 53, "Pa");
            Api.RegisterSerializer(() =>
            {
                return new PeopleMoverSerializer();
            }, 54, "Pmo");
            Api.RegisterSerializer(() =>
            {
                return new PersonMovingSerializer();
            }, 55, "Pmi");
            Api.RegisterSerializer(() =>
            {
                return new PortalSerializer();
            }, 56, "Po");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioConfirmSerializer();
            }, 57, "Pc");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioEditSerializer();
            }, 58, "Pe");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioItemSerializer();
            }, 59, "Pt");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioLibrarySerializer();
            }, 60, "Pl");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioModeSerializer();
            }, 61, "Pm");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioScrollSerializer();
            }, 62, "Ps");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioSerializer();
            }, 63, "Pf");
            Api.RegisterSerializer(() =>
            {
                return new PortfolioShareSerializer();
            }, 64, "Sh");
            Api.RegisterSerializer(() =>
            {
                return new PosRotSerializer();
            }, 65, "Pr");
            // Id 66 is skipped between PosRotSerializer (65) and QuickAccessScrollSerializer (67).
            Api.RegisterSerializer(() =>
            {
                return new QuickAccessScrollSerializer();
            }, 67, "Qas");
            Api.RegisterSerializer(() =>
            {
                return new QuickAccessSerializer();
            }, 68, "Qa");
            Api.RegisterSerializer(() =>
            {
                return new RoomSerializer();
            }, 69, "Ro");
            Api.RegisterSerializer(() =>
            {
                // "SKS" equals SketchSerializer.ClassType, the string that SketchSerializer.Type()
                // returns.
                return new SketchSerializer();
            }, 70, "SKS");
            Api.RegisterSerializer(() =>
            {
                // "St" equals the constant that SketchToolSerializer declares with new, hiding the
                // ToolHeadSerializer constant. ToolHeadSerializer itself is registered below as
                // "The" (79).
                return new SketchToolSerializer();
            }, 71, "St");
            Api.RegisterSerializer(() =>
            {
                // "Sp" equals SpaceShareSerializer.ClassType. That class rebuilds its nested
                // transform through Api.CreateSerializer<TransformSerializer>, using the type
                // string its transform wrote.
                return new SpaceShareSerializer();
            }, 72, "Sp");
            Api.RegisterSerializer(() =>
            {
                // "S" equals StringSerializer.ClassType.
                return new StringSerializer();
            }, 73, "S");
            Api.RegisterSerializer(() =>
            {
                return new SwitchSerializer();
            }, 74, "Sw");
            Api.RegisterSerializer(() =>
            {
                return new TeleportToolSerializer();
            }, 75, "Te");
            Api.RegisterSerializer(() =>
            {
                return new TemplateToolSerializer();
            }, 76, "Tts");
            Api.RegisterSerializer(() =>
            {
                return new ToolBodySerializer();
            }, 77, "Tb");
            Api.RegisterSerializer(() =>
            {
                // ToolHandSerializer "Th" and ToolHeadSerializer "The" are separate tags, one a
                // prefix of the other.
                return new ToolHandSerializer();
            }, 78, "Th");
            Api.RegisterSerializer(() =>
            {
                return new ToolHeadSerializer();
            }, 79, "The");
            Api.RegisterSerializer(() =>
            {
                return new ToolUISerializer();
            }, 80, "Tui");
            Api.RegisterSerializer(() =>
            {
                return new ToursSerializer();
            }, 81, "TOS");
            Api.RegisterSerializer(() =>
            {
                // TransformSerializer is the class that SpaceShareSerializer keeps under its
                // "transform" field.
                return new TransformSerializer();
            }, 82, "Tr");
            Api.RegisterSerializer(() =>
            {
                return new UIPanelSerializer();
            }, 83, "UIP");
            Api.RegisterSerializer(() =>
            {
                return new UIPanelToolSerializer();
            }, 84, "UIPT");
            Api.RegisterSerializer(() =>
            {
                return new UIViewSerializer();
            }, 85, "UIV");
            Api.RegisterSerializer(() =>
            {
                return new VRToolSerializer();
            }, 86, "VRt");
            Api.RegisterSerializer(() =>
            {
                return new VRToolUIButtonsSerializer();
            }, 87, "VRtb");
            Api.RegisterSerializer(() =>
            {
                return new VRToolUISerializer();
            }, 88, "VRtui");
            Api.RegisterSerializer(() =>
            {
                // Ids 89 and 90 are not used: VRToolUISerializer takes 88 and
                // VersionedStringListSerializer takes 91.
                return new VersionedStringListSerializer();
            }, 91, "VSL");
            Api.RegisterSerializer(() =>
            {
                return new VisibilityGroupSerializer();
            }, 92, "Vgs");
            Api.RegisterSerializer(() =>
            {
                return new VisibilityRowSerializer();
            }, 93, "Vrs");
            Api.RegisterSerializer(() =>
            {
                return new VisibilityToolSerializer();
            }, 94, "Vts");
            Api.RegisterSerializer(() =>
            {
                return new VisibilityUISerializer();
            }, 95, "Vui");
            Api.RegisterSerializer(() =>
            {
                return new ViveControllerModelSerializer();
            }, 96, "VCm");
            Api.RegisterSerializer(() =>
            {
                return new VoiceBoxSerializer();
            }, 97, "Vo");
            Api.RegisterSerializer(() =>
            {
                // 98 is the highest id registered here.
                return new WMRControllerModelSerializer();
            }, 98, "WCm");
        }
    }
}
