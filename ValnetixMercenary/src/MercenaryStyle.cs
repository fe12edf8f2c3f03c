/*
 * Describes each skin style by id, skin name, color and symbol index, with lookups by skin name or
 * id over a fixed table. Three textures are generated procedurally when first asked for and cached
 * per style: a 128×128 symbol mask drawn from a distance field, a 64×32 soft streak for trails and
 * a 32×1 color ramp. Each texture is uploaded without mipmaps and made non-readable.
 */
using Eclipse.AdvancedSkins;
using UnityEngine;
namespace Valnetix.Mercenary {
 /// <summary>
 /// Symbol picks the branch used in Shape. The table uses the values 0 to 7 once each.
 /// </summary>
 internal sealed class MercenaryStyle { internal readonly string Id,SkinName; internal readonly Color Color; internal readonly int Symbol; internal static readonly MercenaryStyle[] All=new[]{new MercenaryStyle("01-velvet-vendetta","ValnetixMercenaryVelvetVendetta",new Color(1f,.30f,.52f),0),new MercenaryStyle("02-whiteout","ValnetixMercenaryWhiteout",new Color(.62f,.90f,1f),1),new MercenaryStyle("03-silk-circuit","ValnetixMercenarySilkCircuit",new Color(.35f,1f,.86f),2),new MercenaryStyle("04-mantis","ValnetixMercenaryMantis",new Color(.60f,1f,.25f),3),new MercenaryStyle("05-living-cactus","ValnetixMercenaryLivingCactus",new Color(1f,.74f,.25f),4),new MercenaryStyle("06-paper-duelist","ValnetixMercenaryPaperDuelist",new Color(1f,.87f,.60f),5),new MercenaryStyle("07-deli-duelist","EclipsePlaytestMercenaryE7DeliDuelist",new Color(1f,.46f,.15f),6),new MercenaryStyle("08-celestial-sword-saint","ValnetixMercenaryCelestialSwordSaint",new Color(.70f,.58f,1f),7)};
 Texture2D symbol,ramp,streak;
 internal MercenaryStyle(string id,string skin,Color color,int symbol){Id=id;SkinName=skin;Color=color;Symbol=symbol;}
 internal static MercenaryStyle ForSkin(string name){foreach(MercenaryStyle style in All)if(style.SkinName==name)return style;return null;}
 internal static MercenaryStyle ForId(string id){foreach(MercenaryStyle style in All)if(style.Id==id)return style;return null;}
 /// <summary>
 /// Gives the distance from p to segment ab by clamping the projection to [0,1]. Example: with
 /// p=(0.5,1), a=(0,0) and b=(1,0), the projection is 0.5 and the distance is 1.
 /// </summary>
 static float Line(Vector2 p,Vector2 a,Vector2 b){var v=b-a;return (p-a-v*Mathf.Clamp01(Vector2.Dot(p-a,v)/v.sqrMagnitude)).magnitude;}
 static float Segment(Vector2 p,float ax,float ay,float bx,float by){return Line(p,new Vector2(ax,ay),new Vector2(bx,by));}
 /// <summary>
 /// Returns the distance from p, in [-1,1] coordinates, to the nearest stroke of the symbol,
 /// starting from 9 as "far". This loop draws four corner brackets. For the top-right corner it
 /// draws (0.67,0.48)-(0.67,0.67) and (0.48,0.67)-(0.67,0.67). Symbols 1 and 7 draw 6 or 8 rays
 /// that alternate between long and short, and symbol 1 adds a barb on each ray.
 /// </summary>
 float Shape(Vector2 p){float d=9f;for(int sy=-1;sy<=1;sy+=2)for(int sx=-1;sx<=1;sx+=2){d=Mathf.Min(d,Segment(p,sx*.67f,sy*.48f,sx*.67f,sy*.67f));d=Mathf.Min(d,Segment(p,sx*.48f,sy*.67f,sx*.67f,sy*.67f));}
 // Inside the diamond |x|+|y|=0.35 the value is negative, and taking the absolute value turns the
 // filled diamond into an outline. Two rings of radius 0.19 centred at x=±0.29 are then added.
 if(Symbol==0){d=Mathf.Min(d,Mathf.Abs(p.x)+Mathf.Abs(p.y)-.35f);d=Mathf.Abs(d);for(int s=-1;s<=1;s+=2)d=Mathf.Min(d,Mathf.Abs((p-new Vector2(s*.29f,0)).magnitude-.19f));}
 else if(Symbol==1 || Symbol==7){int points=Symbol==1?6:8;for(int i=0;i<points;i++){float a=i*Mathf.PI*2f/points;Vector2 dir=new Vector2(Mathf.Cos(a),Mathf.Sin(a));d=Mathf.Min(d,Line(p,dir*.08f,dir*(i%2==0?.48f:.32f)));if(Symbol==1){Vector2 tip=dir*.30f,n=new Vector2(-dir.y,dir.x);d=Mathf.Min(d,Line(p,tip,tip-dir*.12f+n*.10f));d=Mathf.Min(d,Line(p,tip,tip-dir*.12f-n*.10f));}}}
 else if(Symbol==2){d=Mathf.Min(d,Mathf.Abs(Mathf.Max(Mathf.Abs(p.x),Mathf.Abs(p.y))-.23f));for(int s=-1;s<=1;s+=2){d=Mathf.Min(d,Segment(p,s*.23f,0,s*.47f,0));d=Mathf.Min(d,Segment(p,0,s*.23f,0,s*.47f));d=Mathf.Min(d,Mathf.Abs((p-new Vector2(s*.47f,0)).magnitude-.055f));}}
 else if(Symbol==3){for(int s=-1;s<=1;s+=2){d=Mathf.Min(d,Segment(p,s*.09f,-.40f,s*.40f,.30f));d=Mathf.Min(d,Segment(p,s*.40f,.30f,s*.12f,.13f));d=Mathf.Min(d,Segment(p,s*.12f,.13f,s*.09f,.40f));}}
 else if(Symbol==4){d=Mathf.Min(d,Segment(p,0,-.43f,0,.43f));for(int s=-1;s<=1;s+=2){d=Mathf.Min(d,Segment(p,0,-.10f,s*.30f,-.10f));d=Mathf.Min(d,Segment(p,s*.30f,-.10f,s*.30f,.22f));}}
 else if(Symbol==5){d=Mathf.Min(d,Segment(p,0,.45f,.42f,0));d=Mathf.Min(d,Segment(p,.42f,0,0,-.45f));d=Mathf.Min(d,Segment(p,0,-.45f,-.42f,0));d=Mathf.Min(d,Segment(p,-.42f,0,0,.45f));d=Mathf.Min(d,Segment(p,0,.45f,.10f,-.17f));d=Mathf.Min(d,Segment(p,-.42f,0,.10f,-.17f));}
 else if(Symbol==6){d=Mathf.Min(d,Segment(p,-.32f,-.40f,.32f,-.40f));d=Mathf.Min(d,Segment(p,-.32f,-.40f,-.32f,.12f));d=Mathf.Min(d,Segment(p,.32f,-.40f,.32f,.12f));for(int i=0;i<24;i++){float a=i*Mathf.PI/24f,b=(i+1)*Mathf.PI/24f;d=Mathf.Min(d,Segment(p,.43f*Mathf.Cos(a),.12f+.32f*Mathf.Sin(a),.43f*Mathf.Cos(b),.12f+.32f*Mathf.Sin(b)));}d=Mathf.Min(d,Segment(p,-.43f,.12f,-.32f,.12f));d=Mathf.Min(d,Segment(p,.32f,.12f,.43f,.12f));}
 return d;}
 /// <summary>
 /// Pixel centres map to [-1,1], so x=0 gives -0.992. Alpha is 1 where d≤0.025 and 0 where d≥0.055.
 /// For example, d=0.04 gives InverseLerp 0.5, then SmoothStep 0.5, so alpha is 0.5. RGB is set
 /// equal to alpha.
 /// </summary>
 internal Texture2D SymbolTexture { get { if(symbol) return symbol; symbol=new Texture2D(128,128,TextureFormat.RGBA32,false){name="MercenaryExpose_"+Id,wrapMode=TextureWrapMode.Clamp};var pixels=new Color[128*128];for(int y=0;y<128;y++)for(int x=0;x<128;x++){float d=Shape(new Vector2((x+.5f)/128f*2-1,(y+.5f)/128f*2-1));float a=1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.025f,.055f,d));pixels[y*128+x]=new Color(a,a,a,a);}symbol.SetPixels(pixels);symbol.Apply(false,true);return symbol;} }
 /// <summary>
 /// Below t=0.65 the ramp fades from transparent to the style color, and above it blends to white.
 /// Example: t=0.325 is halfway between clear and the style color.
 /// </summary>
 internal Color RampColor(float t){return t<.65f?Color.Lerp(Color.clear,Color,t/.65f):Color.Lerp(Color,Color.white,(t-.65f)/.35f);}
 /// <summary>
 /// v runs from -1 to 1 across the height. Alpha is (1-v²)³, which peaks on the centre line and
 /// falls to 0 at the edges, and a sine ripple along u scales it between 0.6 and 1.
 /// </summary>
 internal Texture2D Streak { get { if(streak)return streak;streak=new Texture2D(64,32,TextureFormat.RGBA32,false){name="MercenaryStreak",wrapMode=TextureWrapMode.Clamp};for(int y=0;y<32;y++)for(int x=0;x<64;x++){float u=(x+.5f)/64f,v=(y+.5f)/32f*2f-1f;float w=Mathf.Pow(Mathf.Max(0,1f-v*v),3f)*(.8f+.2f*Mathf.Sin(u*28f+v*9f));streak.SetPixel(x,y,new Color(1,1,1,w));}streak.Apply(false,true);return streak;}}
 internal Texture2D Ramp { get { if(ramp) return ramp;
 ramp=new Texture2D(32,1,TextureFormat.RGBA32,false){name="MercenaryRamp_"+Id,wrapMode=TextureWrapMode.Clamp};
 // Dividing by 31 makes the first pixel t=0, which is transparent, and the last pixel t=1, which
 // is pure white.
 for(int i=0;i<32;i++) ramp.SetPixel(i,0,RampColor(i/31f));ramp.Apply(false,true);return ramp;} }
 }
}
