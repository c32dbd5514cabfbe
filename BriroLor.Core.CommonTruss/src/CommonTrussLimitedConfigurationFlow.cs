/*
 * Holds the shared data shapes for a common truss: the supported type list, editable parameters,
 * placement corners, positional string sections, a payload bundling them, and the outer-geometry
 * result. Parameter and section defaults are seeded from global settings through the
 * CreateDefaults factories, with yes/no options normalized to upper case on the way in. Validate
 * then checks a parameter set against those same literal values and reports every failed rule at
 * once. Clone on the parameters is shallow, while Clone on the sections copies each array.
 */
using System.Globalization;
using System.Linq;
using BriroLor.Core.Settings;

namespace BriroLor.Core.CommonTruss
{
 public static class CommonTrussConstants
 {
 public static readonly string[] TrussTypes=["King Post","Queen Post","Fink","Howe","Fan","Mod Queen","Double Fink","Double Howe","Mod Fan","Triple Fink","Triple Howe","Quad Fink","Quad Howe","Penta Howe"];
 /// <summary>
 /// The match ignores case, so "fink" counts as supported.
 /// </summary>
 public static bool IsSupportedTrussType(string trussType)=>TrussTypes.Any(type=>string.Equals(type,trussType,StringComparison.OrdinalIgnoreCase));
 public const string AssemblyParameterKey="commonTruss";
 }

 public sealed class CommonTrussParameters
 {
 /// <summary>
 /// The defaults describe a 4/12 Fink with 12 in overhangs, 3.5 in members, 1.5 in ply and 24 in
 /// spacing. Span and building length start at zero, so placement validation fails until both are
 /// set.
 /// </summary>
 public string TrussType{get;set;}="Fink";public double SpanInches{get;set;}public double PitchX12{get;set;}=4;public double OverhangLeftInches{get;set;}=12;public double OverhangRightInches{get;set;}=12;public double TopChordDepthInches{get;set;}=3.5;public double BottomChordDepthInches{get;set;}=3.5;public double WebDepthInches{get;set;}=3.5;public double PlyThicknessInches{get;set;}=1.5;public string RaisedHeel{get;set;}="NO";public double HeelHeightInches{get;set;}=12;public double BuildingLengthInches{get;set;}public double TrussSpacingInches{get;set;}=24;public string GableEndTrusses{get;set;}="NO";public double GableStudSpacingInches{get;set;}=24;public string AdvancedRoofOptions{get;set;}="NO";public string TrussName{get;set;}=string.Empty;
 /// <summary>
 /// This is a shallow copy, but every property is a string or a double, so the copy shares no
 /// mutable state.
 /// </summary>
 public CommonTrussParameters Clone()=>(CommonTrussParameters)MemberwiseClone();

 /// <summary>
 /// Only the gable and advanced options come from settings, and every other property keeps its
 /// default.
 /// </summary>
 public static CommonTrussParameters CreateDefaults(GlobalSettings settings)=>new()
 {
 GableEndTrusses=NormalizeGable(settings.General.GableTrussOption),
 AdvancedRoofOptions=YesNo(settings.General.AdvancedOption),
 };

 /// <summary>
 /// Anything but YES in any case, including null, becomes NO.
 /// </summary>
 private static string YesNo(string value)=>string.Equals(value,"YES",StringComparison.OrdinalIgnoreCase)?"YES":"NO";
 /// <summary>
 /// YES and FRONT in any case are kept in upper case, and null or any other value becomes NO, which
 /// is the same set that validation accepts.
 /// </summary>
 private static string NormalizeGable(string value)=>value?.ToUpperInvariant() is "YES" or "FRONT"?value.ToUpperInvariant():"NO";
 }

 public sealed class CommonTrussPlacementData
 {
 /// <summary>
 /// The four corners start at the origin, and OrientationSign starts at 1.
 /// </summary>
 public CommonPoint3 FrontLeft{get;set;}=new();public CommonPoint3 FrontRight{get;set;}=new();public CommonPoint3 RearRight{get;set;}=new();public CommonPoint3 RearLeft{get;set;}=new();public double OrientationSign{get;set;}=1;
 }

 public sealed class CommonPoint3
 {
 public CommonPoint3(){}public CommonPoint3(double x,double y,double z){X=x;Y=y;Z=z;}public double X{get;set;}public double Y{get;set;}public double Z{get;set;}
 }

 public sealed class CommonTrussLegacySections
 {
 public string[] Advanced{get;set;}=Array.Empty<string>();public string[] HeelBlock{get;set;}=Array.Empty<string>();public string[] RoofReturn{get;set;}=Array.Empty<string>();public string[] RoofBatten{get;set;}=Array.Empty<string>();public string[] Gypsum{get;set;}=Array.Empty<string>();public string[] Soffit{get;set;}=Array.Empty<string>();public string[] Gutter{get;set;}=Array.Empty<string>();public string[] Insulation{get;set;}=Array.Empty<string>();
 /// <summary>
 /// Each array is copied with ToArray, so replacing an element in the clone does not change the
 /// original.
 /// </summary>
 public CommonTrussLegacySections Clone()=>new()
 {
 Advanced=Advanced.ToArray(),
 HeelBlock=HeelBlock.ToArray(),
 RoofReturn=RoofReturn.ToArray(),
 RoofBatten=RoofBatten.ToArray(),
 Gypsum=Gypsum.ToArray(),
 Soffit=Soffit.ToArray(),
 Gutter=Gutter.ToArray(),
 Insulation=Insulation.ToArray()
 };
 /// <summary>
 /// Entries carry no names, so anything reading these arrays can only go by position, and inserting
 /// or reordering one entry shifts every later slot. Flags pass through YesNo, numbers pass through
 /// FormatNumber, and material and style strings are copied from settings as given.
 /// </summary>
 public static CommonTrussLegacySections CreateDefaults(GlobalSettings settings)=>new()
 {
 Advanced=new[]{YesNo(settings.Sheathing.RoofSheathing),FormatNumber(settings.Sheathing.RoofSheathingThicknessInches),YesNo(settings.Sheathing.WallSheathing),"YES","DROP","1.5","5.5","YES","16","1.5","5.5","YES","24","2x4","NO","HORIZONTAL","YES","NO","VERTICAL",YesNo(settings.Sheathing.RoofCladding),"0",YesNo(settings.Sheathing.RidgeCap),YesNo(settings.Sheathing.WallCladding),"NO","NO","NO",YesNo(settings.Sheathing.Gypsum),YesNo(settings.Gutters.Gutter),settings.Sheathing.WallSheathingMaterial,settings.Sheathing.WallCladdingMaterial,settings.Sheathing.RoofSheathingMaterial,settings.Sheathing.RoofCladdingMaterial,FormatNumber(settings.Sheathing.WallSheathingThicknessInches),FormatNumber(settings.Sheathing.WallCladdingThicknessInches),"0","0","0","0","0","0","0",FormatNumber(settings.Sheathing.RoofCladdingThicknessInches),"0","NO","NO","empty","16","NO",settings.Sheathing.WallSheathingMaterial,FormatNumber(settings.Sheathing.WallSheathingThicknessInches)},
 HeelBlock=new[]{"YES","2"},
 RoofReturn=new[]{"Hip","4","12","24"},
 RoofBatten=new[]{"Type A","1.5","1.5","12","0","YES","0","NO","NO","0.75","1.5"},
 Gypsum=new[]{FormatNumber(settings.Sheathing.GypsumThicknessInches),"5.5","NO","1.5","1.5","24"},
 Soffit=new[]{YesNo(settings.Soffit.Fascia),FormatNumber(settings.Soffit.FasciaThicknessInches),FormatNumber(settings.Soffit.FasciaDepthInches),settings.Soffit.FasciaMaterial,YesNo(settings.Soffit.Soffit),settings.Soffit.SoffitType,FormatNumber(settings.Soffit.SoffitThicknessInches),FormatNumber(settings.Soffit.SoffitWallOffsetInches),FormatNumber(settings.Soffit.SoffitBoxExtensionInches),settings.Soffit.SoffitMaterial},
 Gutter=new[]{settings.Gutters.GutterStyle,FormatNumber(settings.Gutters.GutterVerticalOffsetInches),FormatNumber(settings.Gutters.GutterExtensionInches),YesNo(settings.Gutters.Downspout),FormatNumber(settings.Gutters.DownspoutLengthInches),settings.Gutters.DownspoutType,"NO"},
 Insulation=new[]{"BATT","PFG","12"}
 };
 private static string YesNo(string value)=>string.Equals(value,"YES",StringComparison.OrdinalIgnoreCase)?"YES":"NO";
 /// <summary>
 /// Uses invariant culture with up to six decimals and no trailing zeros, so 0.5 gives "0.5", 1.0
 /// gives "1" and 0.1234567 gives "0.123457".
 /// </summary>
 private static string FormatNumber(double value)=>value.ToString("0.######",CultureInfo.InvariantCulture);
 }

 /// <summary>
 /// PayloadVersion starts at 1, GeometryState starts at a fixed text value, and each nested section
 /// begins with its own defaults.
 /// </summary>
 public sealed class CommonTrussAssemblyPayload{public int PayloadVersion{get;set;}=1;public CommonTrussParameters Parameters{get;set;}=new();public CommonTrussLegacySections LegacySections{get;set;}=new();public CommonTrussPlacementData Placement{get;set;}=new();public string GeometryState{get;set;}="PHASE1_SCAFFOLD_ONLY";}

 public static class CommonTrussValidation
 {
 /// <summary>
 /// Every failed rule adds a message instead of stopping at the first one, and an empty list means
 /// valid. When requirePlacementDimensions is false, the span, building-length and spacing-fit
 /// checks are skipped.
 /// </summary>
 public static IReadOnlyList<string> Validate(CommonTrussParameters parameters,bool requirePlacementDimensions)
 {
 var errors=new List<string>();
 if(!CommonTrussConstants.TrussTypes.Contains(parameters.TrussType,StringComparer.OrdinalIgnoreCase))errors.Add("Select a valid Common truss type.");
 if(requirePlacementDimensions&&parameters.SpanInches<=0)errors.Add("Span must be greater than zero.");
 if(parameters.PitchX12<=0)errors.Add("Pitch must be greater than zero.");
 if(parameters.OverhangLeftInches<0||parameters.OverhangRightInches<0)errors.Add("Overhangs cannot be negative.");
 if(parameters.TopChordDepthInches<=0||parameters.BottomChordDepthInches<=0||parameters.WebDepthInches<=0)errors.Add("Top chord, bottom chord, and web depths must be greater than zero.");
 if(parameters.PlyThicknessInches<=0)errors.Add("Ply thickness must be greater than zero.");
 // Unlike the normalizing helpers above, this check and the gable and advanced checks are
 // case-sensitive, so "yes" is rejected.
 if(parameters.RaisedHeel is not("YES"or"NO"))errors.Add("Raised heel must be YES or NO.");
 if(parameters.RaisedHeel=="YES"&&parameters.HeelHeightInches<=0)errors.Add("Heel height must be greater than zero when Raised Heel is YES.");
 if(requirePlacementDimensions&&parameters.BuildingLengthInches<=0)errors.Add("Building length must be greater than zero.");
 if(parameters.TrussSpacingInches<=0)errors.Add("Truss spacing must be greater than zero.");
 if(requirePlacementDimensions&&parameters.BuildingLengthInches>0)
 {
 // This subtracts one and a half ply thicknesses from the building length. With 1.5 in ply that
 // removes 2.25 in, so a 240 in building leaves 237.75 in, and spacing above that fails. If the
 // remainder is not positive, the fit check is skipped.
 var availableBuildingDimension=parameters.BuildingLengthInches-parameters.PlyThicknessInches*1.5;
 if(availableBuildingDimension>0&&parameters.TrussSpacingInches>availableBuildingDimension)errors.Add("Truss spacing is greater than the available building length.");
 }
 if(parameters.GableEndTrusses is not("YES"or"NO"or"FRONT"))errors.Add("Gable end trusses must be YES, NO, or FRONT.");
 if(parameters.GableStudSpacingInches<=0)errors.Add("Gable stud spacing must be greater than zero.");
 if(parameters.AdvancedRoofOptions is not("YES"or"NO"))errors.Add("Advanced roof options must be YES or NO.");
 return errors;
 }
 }

 /// <summary>
 /// Properties marked required must be set at construction, and the optional depths default to
 /// zero. The two slider bounds default to negative and positive infinity.
 /// </summary>
 public sealed class CommonTrussOuterGeometry
 {
 public required string HeelType{get;init;}
 public required double SpanInches{get;init;}
 public required double PitchX12{get;init;}
 public required double PhiRadians{get;init;}
 public required double ButtCutInches{get;init;}
 public required double HeelHeightInches{get;init;}
 public required double ScarfTotalInches{get;init;}
 public required double BottomChordTopInches{get;init;}
 public required double PeakXInches{get;init;}
 public required double PeakZInches{get;init;}
 public double WedgeDepthInches{get;init;}
 public double SliderDepthInches{get;init;}
 public double ScarfBottomChordInches{get;init;}
 public required IReadOnlyList<CommonTrussMemberProfile> Members{get;init;}
 public double SliderX5Inches{get;init;}=double.NegativeInfinity;
 public double SliderX5RightInches{get;init;}=double.PositiveInfinity;
 /// <summary>
 /// The name must match exactly, including case, and First throws InvalidOperationException when no
 /// member has that name.
 /// </summary>
 public CommonTrussMemberProfile Member(string name)=>Members.First(member=>string.Equals(member.Name,name,StringComparison.Ordinal));
 }
}
