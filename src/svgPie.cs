/*
 * Renders numbers as an SVG pie chart string with svg:-prefixed elements. The two-argument
 * RenderPie picks a colour for each slice and passes the colours to the three-argument overload,
 * which draws one slice and one label per value.
 */
using System;
using System.Text;

namespace WebReports8 {
public abstract class svgPie {

	public static string RenderPie(double[] data, string[] legend) {
		if (data != null) {
			byte r=0;
			byte g=0;
			byte b=255;
			byte d=17;
			string[] colors=new string[data.Length];

			// Steps divide 255 evenly, so the channels stay within 0 to 255; with d=85 the colours
			// run (0,0,255), (85,0,170), (170,0,85), (255,0,0), then toward green.
			if (data.Length < 9) d=85;
			else if (data.Length < 15) d=51;
			for (int i=0; i < data.Length; i++) {
				colors[i]="#"+r.ToString("X2")+g.ToString("X2")+b.ToString("X2");

				if (r != 0 && b == 0) {
					r-=d;
					g+=d;
				} else
					if (g != 0) {
					g-=d;
					b+=d;
				} else {
					b-=d;
					r+=d;
				}
			}
			return RenderPie(data,legend,colors);
		} else return string.Empty;
	}

	public static string RenderPie(double[] data,string[] legend,string[] colors) {
		StringBuilder sb= new StringBuilder();
		int cx=200;
		int cy=200;
		int r=100;

		sb.AppendFormat("<svg:svg width='{0}' height='{1}'>\n",2*cx,2*cy);

		double total=0;

		for (int i=0;i < data.Length;i++) {
			total+=data[i];
		}

		double soFar=0;
		int x=cx-r;
		int y=cy;

		for (int i=0;i < data.Length;i++) {
			// Slices of at least half the total need the SVG large-arc flag 1; each slice starts
			// where the last ended, beginning at (100,200), so data {1,1} ends its first slice at
			// (300,200).
			if (data[i] >= total/2)
				sb.AppendFormat("<svg:path d='M {0},{1} L {2},{3} A {4} {4} 0 1 1 ",cx,cy,x,y,r);
			else
				sb.AppendFormat("<svg:path d='M {0},{1} L {2},{3} A {4} {4} 0 0 1 ",cx,cy,x,y,r);
			soFar+=data[i];
			x=cx-(int)(r*Math.Cos(2*soFar*Math.PI/total));
			y=cy-(int)(r*Math.Sin(2*soFar*Math.PI/total));
			sb.AppendFormat("{0},{1} Z' ",x,y);
			sb.AppendFormat(" fill='{0}' stroke='black' stroke-width='1' />\n",colors[i]);

			string leg;

			if (legend != null && legend.Length > i && legend[i] != null && legend[i].Length > 0) leg=legend[i];
			else leg=data[i].ToString();

			// Labels sit 1.3 radii out along the slice's middle angle.
			int x1=cx-(int)(1.3*r*Math.Cos(2*(soFar-data[i]/2)*Math.PI/total));
			int y1=cy-(int)(1.3*r*Math.Sin(2*(soFar-data[i]/2)*Math.PI/total));

			sb.AppendFormat("<svg:text x='{0}' y='{1}' text-anchor='middle' style='fill:black'>{2}</svg:text>\n",x1,y1,leg);
		}

		sb.Append("</svg:svg>\n");

		return sb.ToString();
	}

}

}
