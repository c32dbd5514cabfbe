/*
 * Builds the Triple Fink truss profile. Calculate checks the truss type, resolves the heel plan
 * and takes the shared outer geometry, which supplies the bottom and top chords. It then hands
 * both to a builder chosen by heel type. Each builder puts the peak at mid-span and gets the
 * twelve mirrored webs from CoreMembers; the wedge, slider and vertical builders then add heel
 * pieces before Result packages everything. CalculateDatums computes all web points, so web ends
 * and strut ends line up. A near-zero divisor or a malformed profile raises
 * CommonTrussCalculationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss
{
    public static class TripleFinkCalculator
    {
        /// <summary>
        /// EnsureDenominator treats any divisor whose magnitude is at or below this as zero.
        /// Near-parallel lines then raise an error instead of producing huge coordinates.
        /// </summary>
        private const double Epsilon = 1e-9;

        public static TripleFinkGeometry Calculate(CommonTrussParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            // The match ignores case, so "triple fink" is accepted. Any other truss type is
            // rejected before heel or outer geometry work starts.
            if (!string.Equals(parameters.TrussType, "Triple Fink", StringComparison.OrdinalIgnoreCase))
                throw new CommonTrussCalculationException("The Triple Fink solver requires Truss Type = Triple Fink.");
            var heel = CommonTrussHeelResolver.Resolve(parameters);
            var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
            // Both slider sizes go to FromSlider, which reads the depth from the shared geometry.
            // An unrecognised heel type throws and names the value.
            return heel.HeelType switch
            {
                "STANDARD" => FromStandard(shared, parameters, heel),
                "WEDGE" => FromWedge(shared, parameters, heel),
                "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
                "VERTICAL" => FromVertical(shared, parameters, heel),
                _ => throw new CommonTrussCalculationException("Unsupported Triple Fink heel configuration: " + heel.HeelType + ".")
            };
        }

        private static TripleFinkGeometry FromStandard(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
        {
            // The peak sits at mid-span because every right-hand member is built as x mapped to
            // span minus x.
            double peakX = shared.SpanInches / 2.0;
            // The peak height is tan(phi) times half the span, measured on the same slope line the
            // datums use. Example: 6/12 pitch with span 360 gives peakZ = 90.
            double peakZ = Math.Tan(shared.PhiRadians) * peakX;
            // Standard heels add nothing to the core set, and CoreMembers has already validated
            // it, so no second check is needed here.
            var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
            return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
        }

        private static TripleFinkGeometry FromWedge(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
        {
            double peakX = shared.SpanInches / 2.0;
            double peakZ = Math.Tan(shared.PhiRadians) * peakX;
            var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
            // ztwdg is the top of the wedge, one wedge depth above the bottom-chord top.
            double ztbc = shared.BottomChordTopInches, ztwdg = ztbc + shared.WedgeDepthInches;
            // Each wedge is a right triangle with a zero grain angle. It runs along the
            // bottom-chord top from the bottom-chord scarf point to the total scarf point, then
            // rises vertically by the wedge depth at the total scarf.
            members.Add(Profile("WDGL", 0, (shared.ScarfBottomChordInches, ztbc), (shared.ScarfTotalInches, ztbc), (shared.ScarfTotalInches, ztwdg)));
            members.Add(Profile("WDGR", 0, (shared.SpanInches - shared.ScarfBottomChordInches, ztbc), (shared.SpanInches - shared.ScarfTotalInches, ztbc), (shared.SpanInches - shared.ScarfTotalInches, ztwdg)));
            // This checks the whole list again, core members included, so the added wedges are
            // covered.
            ValidateProfiles(members);
            return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, shared.WedgeDepthInches, null, shared);
        }

        private static TripleFinkGeometry FromSlider(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
        {
            double peakX = shared.SpanInches / 2.0, peakZ = Math.Tan(shared.PhiRadians) * peakX;
            var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
            double phi = shared.PhiRadians, span = shared.SpanInches, ztbc = shared.BottomChordTopInches, slider = shared.SliderDepthInches;
            // The slider top edge is offset from the slope line along its normal (-sin phi, cos
            // phi). For example, with span 360, 6/12 pitch, scarfTotal 5, ztbc 3.5 and slider 3.5:
            // sliderEndX = 45, z0 = 0.5 × 40 + 3.5 = 23.5, x0 ≈ 45 − 1.57 = 43.43 and sliderTopZ ≈
            // 23.5 + 3.13 = 26.63.
            double sliderEndX = span / 8.0;
            double x0 = sliderEndX - slider * Math.Sin(phi);
            // This slope line starts at (scarfTotal, ztbc), where the slider meets the
            // bottom-chord top.
            double z0 = Math.Tan(phi) * (sliderEndX - shared.ScarfTotalInches) + ztbc;
            double sliderTopZ = z0 + slider * Math.Cos(phi);
            // Left and right sliders mirror each other about the span. The grain angle follows the
            // top chord, positive on the left and negative on the right.
            members.Add(Profile("SLDRL", phi, (0,0), (0,ztbc), (shared.ScarfTotalInches,ztbc), (sliderEndX,z0), (x0,sliderTopZ)));
            members.Add(Profile("SLDRR", -phi, (span,0), (span,ztbc), (span-shared.ScarfTotalInches,ztbc), (span-sliderEndX,z0), (span-x0,sliderTopZ)));
            ValidateProfiles(members);
            return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, null, slider, shared);
        }

        private static TripleFinkGeometry FromVertical(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
        {
            double peakX = shared.SpanInches / 2.0, peakZ = Math.Tan(shared.PhiRadians) * peakX;
            var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
            // The datums are recomputed here because VerticalMembers needs W6's top-chord point
            // and angle, which CoreMembers does not return.
            var d = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
            members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches, d));
            ValidateProfiles(members);
            return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches, shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters, members, sharedOuter: shared);
        }

        private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(IReadOnlyList<CommonTrussMemberProfile> sharedMembers, double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
        {
            var d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);
            // The capacity of 15 is the three chords copied from the shared geometry plus twelve
            // webs.
            var m = new List<CommonTrussMemberProfile>(15);
            // Existing uses First, so a missing chord name ends in InvalidOperationException
            // rather than a calculation error.
            m.Add(Existing(sharedMembers, "BC")); m.Add(Existing(sharedMembers, "TCL")); m.Add(Existing(sharedMembers, "TCR"));
            // The webs zigzag from the peak toward the heel. W1 runs from the peak to bottom point
            // x13, W2 from x13 up to x4, W3 from x4 down to x14, W4 from x14 up to x3, W5 from x3
            // down to x15 and W6 from x15 up to x2. Each profile traces the web's two edges, using
            // the datum offsets at both ends.
            m.Add(Profile("W1L", d.Theta1, (peakX, peakZ), (peakX, d.W1y2), (d.W1x3, bottomZ), (d.X13, bottomZ), (d.X13, d.W1y5), (d.W1x6, d.W1y6)));
            // Right webs reuse the left datums, with x mirrored to span minus x and the grain
            // angle negated. The mirrored bottom points x12, x11 and x10 come from
            // CalculateDatums.
            m.Add(Profile("W1R", -d.Theta1, (peakX, peakZ), (peakX, d.W1y2), (span-d.W1x3, bottomZ), (d.X12, bottomZ), (d.X12, d.W1y5), (span-d.W1x6, d.W1y6)));
            // Webs that lean toward the heel (W2, W4 and W6) use a negative grain angle on the
            // left. Webs that lean toward the peak (W1, W3 and W5) use a positive one.
            m.Add(Profile("W2L", -d.Theta2, (d.X13, bottomZ), (d.W2x2, bottomZ), (d.X4, d.W2y3), (d.X4, d.Y4), (d.W2x5, d.W2y5), (d.X13, d.W2y6)));
            m.Add(Profile("W2R", d.Theta2, (d.X12, bottomZ), (span-d.W2x2, bottomZ), (d.X6, d.W2y3), (d.X6, d.Y4), (span-d.W2x5, d.W2y5), (d.X12, d.W2y6)));
            m.Add(Profile("W3L", d.Theta3, (d.X4, d.Y4), (d.X4, d.W3y2), (d.W3x3, bottomZ), (d.X14, bottomZ), (d.X14, d.W3y5), (d.W3x6, d.W3y6)));
            m.Add(Profile("W3R", -d.Theta3, (d.X6, d.Y4), (d.X6, d.W3y2), (span-d.W3x3, bottomZ), (d.X11, bottomZ), (d.X11, d.W3y5), (span-d.W3x6, d.W3y6)));
            m.Add(Profile("W4L", -d.Theta4, (d.X14, bottomZ), (d.W4x2, bottomZ), (d.X3, d.W4y3), (d.X3, d.Y3), (d.W4x5, d.W4y5), (d.X14, d.W4y6)));
            m.Add(Profile("W4R", d.Theta4, (d.X11, bottomZ), (span-d.W4x2, bottomZ), (d.X7, d.W4y3), (d.X7, d.Y3), (span-d.W4x5, d.W4y5), (d.X11, d.W4y6)));
            m.Add(Profile("W5L", d.Theta5, (d.X3, d.Y3), (d.X3, d.W5y2), (d.W5x3, bottomZ), (d.X15, bottomZ), (d.X15, d.W5y5), (d.W5x6, d.W5y6)));
            m.Add(Profile("W5R", -d.Theta5, (d.X7, d.Y3), (d.X7, d.W5y2), (span-d.W5x3, bottomZ), (d.X10, bottomZ), (d.X10, d.W5y5), (span-d.W5x6, d.W5y6)));
            // W6 has only five points. Its upper end straddles x2 on the top chord, with corners
            // on both sides of the panel point.
            m.Add(Profile("W6L", -d.Theta6, (d.X15, bottomZ), (d.W6x2, bottomZ), (d.W6x3, d.W6y3), (d.W6x4, d.W6y4), (d.X15, d.W6y5)));
            m.Add(Profile("W6R", d.Theta6, (d.X10, bottomZ), (span-d.W6x2, bottomZ), (span-d.W6x3, d.W6y3), (span-d.W6x4, d.W6y4), (d.X10, d.W6y5)));
            ValidateProfiles(m);
            return m;
        }

        private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(double span, double bottomZ, double phi, double webDepth, TripleFinkDatums d)
        {
            // halfWeb is the offset from a member's centreline to either face.
            double halfWeb = webDepth * 0.5;
            var m = new List<CommonTrussMemberProfile>(4);
            // Each heel web has a vertical grain and a four-point outline. It runs from the
            // bearing up to the bottom-chord top and across one web depth. Its inner top corner
            // sits on the slope line through the origin at x = webDepth.
            m.Add(Profile("HWL", Math.PI / 2.0, (0,0),(0,bottomZ),(webDepth,bottomZ),(webDepth,Math.Tan(phi)*webDepth)));
            m.Add(Profile("HWR", Math.PI / 2.0, (span,0),(span,bottomZ),(span-webDepth,bottomZ),(span-webDepth,Math.Tan(phi)*webDepth)));
            // The strut runs from the heel web's inner face at bottom-chord height to W6's lower
            // top-chord corner, the point (W6x3, W6y3). The run is the horizontal distance between
            // those two points.
            double zw3 = d.W6y3, xw3 = d.W6x3, run = xw3 - webDepth;
            EnsureDenominator(run, "Triple Fink heel-strut run");
            // thetaSS is the slope angle of the straight line between the two strut ends.
            double thetaSS = Math.Atan((zw3 - bottomZ) / run);
            double angleDelta = thetaSS - phi;
            // This threshold compares the strut to the top chord. At 6/12 pitch, phi ≈ 26.57°, so
            // the steep branch needs thetaSS above about 36.57°.
            if (angleDelta * 180.0 / Math.PI > 10.0)
            {
                // In the steep branch the strut centreline runs at thetaSS. Its six-point outline
                // is clipped by both the top chord and W6.
                double c = thetaSS; double cs = Math.Cos(c), sn = Math.Sin(c);
                double sinPs = Math.Sin(angleDelta), cosA = Math.Cos(-Math.PI / 2.0 + d.Theta6 + c);
                EnsureDenominator(cs, "scarfed Triple Fink strut cosine"); EnsureDenominator(sn, "scarfed Triple Fink strut sine");
                EnsureDenominator(sinPs, "scarfed Triple Fink strut/top-chord intersection"); EnsureDenominator(cosA, "scarfed Triple Fink strut/W6 intersection");
                // Dividing halfWeb by cos c gives the vertical offset to a face line, and dividing
                // by sin c gives the horizontal offset.
                double s2x=webDepth,s2z=bottomZ+halfWeb/cs,s3x=webDepth+halfWeb/sn,s3z=bottomZ;
                // Here the upper face meets the top chord. The distance along the chord is halfWeb
                // / sin(thetaSS − phi), split into x and z by phi.
                double s4x=xw3-Math.Cos(phi)*halfWeb/sinPs,s4z=zw3-Math.Sin(phi)*halfWeb/sinPs;
                // cosA equals sin(theta6 + c), the sine of the angle between the strut and W6,
                // whose grain is −theta6. Dividing by it gives the distance along W6 to the lower
                // face.
                double s5x=xw3+Math.Cos(d.Theta6)*halfWeb/cosA,s5z=zw3-Math.Sin(d.Theta6)*halfWeb/cosA;
                m.Add(Profile("STL",c,(webDepth,bottomZ),(s2x,s2z),(s4x,s4z),(xw3,zw3),(s5x,s5z),(s3x,s3z)));
                m.Add(Profile("STR",-c,(span-webDepth,bottomZ),(span-s2x,s2z),(span-s4x,s4z),(span-xw3,zw3),(span-s5x,s5z),(span-s3x,s3z)));
            }
            else
            {
                // In the low-angle branch, c is found so that the strut's upper face, which starts
                // halfWeb / cos c above bottomZ at the heel web, reaches (xw3, zw3). The
                // fixed-point formula is seeded with thetaSS and then refined twice.
                double cs2=Math.Cos(thetaSS); EnsureDenominator(cs2,"Triple Fink low-angle strut cosine");
                double c=Math.Atan((zw3-bottomZ-halfWeb/cs2)/run);
                for(int it=0;it<2;it++){double cc=Math.Cos(c);EnsureDenominator(cc,"Triple Fink low-angle refined strut cosine");c=Math.Atan((zw3-bottomZ-halfWeb/cc)/run);}
                double cs=Math.Cos(c),sn=Math.Sin(c),cosA=Math.Cos(-Math.PI / 2.0+d.Theta6+c);
                EnsureDenominator(cs,"Triple Fink low-angle strut cosine");EnsureDenominator(sn,"Triple Fink low-angle strut sine");EnsureDenominator(cosA,"Triple Fink low-angle W6 intersection");
                double s2x=webDepth,s2z=bottomZ+halfWeb/cs,s3x=xw3,s3z=zw3;
                // This corner is measured one full web depth along W6, not half. s5 is where the
                // strut's lower face lands on the bottom-chord top.
                double s4x=xw3+Math.Cos(d.Theta6)*webDepth/cosA,s4z=zw3-Math.Sin(d.Theta6)*webDepth/cosA,s5x=webDepth+halfWeb/sn,s5z=bottomZ;
                m.Add(Profile("STL",c,(webDepth,bottomZ),(s2x,s2z),(s3x,s3z),(s4x,s4z),(s5x,s5z)));
                m.Add(Profile("STR",-c,(span-webDepth,bottomZ),(span-s2x,s2z),(span-s3x,s3z),(span-s4x,s4z),(span-s5x,s5z)));
            }
            return m;
        }

        /// <summary>
        /// Rebuilds the datums from a finished geometry. Because the result comes from the same
        /// stored span, peak, phi and web depth, it matches what the builders used.
        /// </summary>
        internal static TripleFinkDatums CalculateDatums(TripleFinkGeometry geometry) => CalculateDatums(geometry.SpanInches, geometry.ScarfTotalInches, geometry.PeakXInches, geometry.PeakZInches, geometry.BottomChordTopInches, geometry.PhiRadians, geometry.WebDepthInches);

        internal static TripleFinkDatums CalculateDatums(double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
        {
            double tanPhi=Math.Tan(phi), halfWeb=webDepth*0.5;
            // p1 divides the clear length between scarfs into eighths for top-chord points, and p2
            // divides it into sevenths for bottom-chord points. With span 360 and scarf 0, p1 = 45
            // and p2 ≈ 51.43.
            double p1=(span-2*scarfTotal)/8,p2=(span-2*scarfTotal)/7;
            // Left top-chord panel points lie at one, two and three eighths past the scarf. x6,
            // x7 and x8 below mirror them about the span.
            double x2=scarfTotal+p1,x3=scarfTotal+2*p1,x4=scarfTotal+3*p1,x5=peakX;
            double x6=span-x4,x7=span-x3,x8=span-x2;
            // With span 360 and scarf 0, the bottom points are x15 ≈ 51.43, x14 ≈ 102.86 and x13 ≈
            // 154.29.
            double x15=scarfTotal+p2,x14=scarfTotal+2*p2,x13=scarfTotal+3*p2,x12=span-x13,x11=span-x14,x10=span-x15;
            // Top-chord heights use tan(phi) times x, so the slope line passes through z = 0 at x
            // = 0. With 6/12 pitch, tanPhi = 0.5 and x2 = 48 gives y2 = 24.
            double y2=tanPhi*x2,y3=tanPhi*x3,y4=tanPhi*x4;
            // W1's run is the horizontal distance from x13 to the peak. With span 360 and scarf 0
            // this is ≈ 25.71. With peakZ 90 and bottomZ 0, theta1 = atan(90 / 25.71) ≈ 74°.
            double xw3=x5-x13; EnsureDenominator(xw3,"Triple Fink W1 run");
            // Dividing halfWeb by d, the sine of the angle between W1 and the top chord, gives the
            // distance along the chord from the panel point to where a face of W1 meets it.
            double theta1=Math.Atan((peakZ-bottomZ)/xw3),s=Math.Sin(theta1),c=Math.Cos(theta1),d=Math.Sin(theta1-phi);
            EnsureDenominator(s,"Triple Fink W1 sine");EnsureDenominator(c,"Triple Fink W1 cosine");EnsureDenominator(d,"Triple Fink W1/top-chord intersection");
            // zp3 is W1's face height on the peak's vertical. xb3 and zb3 are the face offsets at
            // x13 along the bottom chord and up the vertical. xt3 and zt3 are the face's hit on
            // the slope line.
            double zp3=peakZ-halfWeb/c,xb3=x13+halfWeb/s,zb3=bottomZ+halfWeb/c,xt3=x5-Math.Cos(phi)*halfWeb/d,zt3=peakZ-Math.Sin(phi)*halfWeb/d;
            double xw5=x13-x4; EnsureDenominator(xw5,"Triple Fink W2 run");
            // W2 leans the other way from the top chord, so the angle between them is theta2 +
            // phi. The cosine of π/2 − theta2 − phi equals sin(theta2 + phi).
            double theta2=Math.Atan((y4-bottomZ)/xw5),s2=Math.Sin(theta2),c2=Math.Cos(theta2),d2=Math.Cos(Math.PI/2.0-theta2-phi);
            EnsureDenominator(s2,"Triple Fink W2 sine");EnsureDenominator(c2,"Triple Fink W2 cosine");EnsureDenominator(d2,"Triple Fink W2/top-chord intersection");
            // The top-chord corners of W2 are offset up the slope from x4, where those of W1-type
            // webs are offset down.
            double xb5=x13-halfWeb/s2,zb5=y4-halfWeb/c2,xt5=x4+Math.Cos(phi)*halfWeb/d2,zt5=y4+Math.Sin(phi)*halfWeb/d2,zb6=bottomZ+halfWeb/c2;
            double xw7=x4-x14; EnsureDenominator(xw7,"Triple Fink W3 run");
            double theta3=Math.Atan((y4-bottomZ)/xw7),s3=Math.Sin(theta3),c3=Math.Cos(theta3),d3=Math.Sin(theta3-phi);
            EnsureDenominator(s3,"Triple Fink W3 sine");EnsureDenominator(c3,"Triple Fink W3 cosine");EnsureDenominator(d3,"Triple Fink W3/top-chord intersection");
            double w3y2=y4-halfWeb/c3,w3x3=x14+halfWeb/s3,zb8=bottomZ+halfWeb/c3,xt7=x4-Math.Cos(phi)*halfWeb/d3,zt7=y4-Math.Sin(phi)*halfWeb/d3;
            double xw9=x14-x3; EnsureDenominator(xw9,"Triple Fink W4 run");
            double theta4=Math.Atan((y3-bottomZ)/xw9),s4=Math.Sin(theta4),c4=Math.Cos(theta4),d4=Math.Cos(Math.PI/2.0-theta4-phi);
            EnsureDenominator(s4,"Triple Fink W4 sine");EnsureDenominator(c4,"Triple Fink W4 cosine");EnsureDenominator(d4,"Triple Fink W4/top-chord intersection");
            double xb9=x14-halfWeb/s4,zb9=y3-halfWeb/c4,xt9=x3+Math.Cos(phi)*halfWeb/d4,zt9=y3+Math.Sin(phi)*halfWeb/d4,zb10=bottomZ+halfWeb/c4;
            double xw11=x3-x15; EnsureDenominator(xw11,"Triple Fink W5 run");
            double theta5=Math.Atan((y3-bottomZ)/xw11),s5=Math.Sin(theta5),c5=Math.Cos(theta5),d5=Math.Sin(theta5-phi);
            EnsureDenominator(s5,"Triple Fink W5 sine");EnsureDenominator(c5,"Triple Fink W5 cosine");EnsureDenominator(d5,"Triple Fink W5/top-chord intersection");
            double w5y2=y3-halfWeb/c5,w5x3=x15+halfWeb/s5,zb12=bottomZ+halfWeb/c5,xt11=x3-Math.Cos(phi)*halfWeb/d5,zt11=y3-Math.Sin(phi)*halfWeb/d5;
            double xw13=x15-x2; EnsureDenominator(xw13,"Triple Fink W6 run");
            double theta6=Math.Atan((y2-bottomZ)/xw13),s6=Math.Sin(theta6),c6=Math.Cos(theta6),d6=Math.Cos(Math.PI/2.0-theta6-phi);
            EnsureDenominator(s6,"Triple Fink W6 sine");EnsureDenominator(c6,"Triple Fink W6 cosine");EnsureDenominator(d6,"Triple Fink W6/top-chord intersection");
            // Both W6 corners on the top chord are kept, one down-slope and one up-slope of x2.
            // The lower one becomes the strut target in VerticalMembers.
            double xb13=x15-halfWeb/s6,w6x3=x2-Math.Cos(phi)*halfWeb/d6,zm3=y2-Math.Sin(phi)*halfWeb/d6,w6x4=x2+Math.Cos(phi)*halfWeb/d6,zmt4=y2+Math.Sin(phi)*halfWeb/d6,zb14=bottomZ+halfWeb/c6;
            // The argument order must match the TripleFinkDatums constructor exactly, because each
            // value is positional.
            return new TripleFinkDatums(x2,y2,x3,y3,x4,y4,x5,x6,x7,x8,x10,x11,x12,x13,x14,x15,theta1,zp3,xb3,zb3,xt3,zt3,theta2,xb5,zb5,xt5,zt5,zb6,theta3,w3y2,w3x3,zb8,xt7,zt7,theta4,xb9,zb9,xt9,zt9,zb10,theta5,w5y2,w5x3,zb12,xt11,zt11,theta6,xb13,w6x3,zm3,w6x4,zmt4,zb14);
        }

        /// <summary>
        /// All four builders pass the shared geometry, so the throw only guards the optional
        /// parameter. Web and bottom-chord depths come straight from the parameters.
        /// </summary>
        private static TripleFinkGeometry Result(CommonTrussHeelPlan heel, double span, double pitch, double phi, double buttCut, double heelHeight, double scarfTotal, double bottomChordTop, double peakX, double peakZ, CommonTrussParameters parameters, IReadOnlyList<CommonTrussMemberProfile> members, double? wedgeDepth = null, double? sliderDepth = null, CommonTrussOuterGeometry? sharedOuter = null) => new(){HeelType=heel.HeelType,HeelPlan=heel,SpanInches=span,PitchX12=pitch,PhiRadians=phi,ButtCutInches=buttCut,HeelHeightInches=heelHeight,ScarfTotalInches=scarfTotal,BottomChordTopInches=bottomChordTop,PeakXInches=peakX,PeakZInches=peakZ,WebDepthInches=parameters.WebDepthInches,BottomChordDepthInches=parameters.BottomChordDepthInches,WedgeDepthInches=wedgeDepth,SliderDepthInches=sliderDepth,NormalMembers=members,SharedOuterGeometry=sharedOuter ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")};

        /// <summary>
        /// The name match is case-sensitive, and with duplicate names the first entry wins.
        /// </summary>
        private static CommonTrussMemberProfile Existing(IReadOnlyList<CommonTrussMemberProfile> members, string name) => members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

        /// <summary>
        /// The tuple points are copied into a new CommonTrussPoint2 array in the given order, which
        /// is the outline order.
        /// </summary>
        private static CommonTrussMemberProfile Profile(string name, double grainAngleRadians, params (double X, double Z)[] points)
            => new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

        private static void EnsureDenominator(double value, string name)
        {
            // The NaN and infinity checks catch values that are already bad, such as atan of a
            // huge ratio, before they spread into the coordinates.
            if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
                throw new CommonTrussCalculationException("The selected dimensions produce an invalid " + name + ".");
        }

        private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
        {
            foreach (var member in members)
            {
                // Fewer than three points cannot enclose an area. Every shape built in this class
                // has at least three.
                if (member.Points.Count < 3)
                    throw new CommonTrussCalculationException("Triple Fink member " + member.Name + " does not contain a valid profile.");
                foreach (var point in member.Points)
                    if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                        throw new CommonTrussCalculationException("Triple Fink member " + member.Name + " contains a non-finite point.");
            }
        }
    }
}
