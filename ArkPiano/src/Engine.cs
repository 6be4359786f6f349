/*
 * Synthesizes a polyphonic piano from MIDI-style events. Event routes note and pedal messages,
 * Start claims one of 32 voices and precomputes eight decaying sine partials for it, and Sample
 * advances every active voice by one frame and mixes them to stereo. Voices are reused in place,
 * so Start must reset every field Sample reads. Samples renders one C4 per preset, holding it and
 * then releasing it, normalizes the result and writes it as a mono 16-bit WAV.
 */
using System;
using System.IO;
using System.Text;

namespace ArkPiano
{
 public sealed class Piano
 {
  public static readonly string[] Names = {"Felt Noturno","Sala de Cauda","Tines de Vidro","Piano de Fita"};
  private static readonly double TwoPi=Math.PI*2;
  private static readonly double[,] ratios={
   {1,2,3,4,5,6,7,8},{1,2,3,4,5,6,7,8},{1,2,2.76,4,5.13,6,7,8},{1,2,3,4,5,6,7,8}};
  private static readonly double[,] gain={
   {1,.29,.09,.055,.022,.014,.008,.005},{1,.56,.31,.21,.115,.08,.045,.035},
   {1,.09,.46,.027,.23,.010,.012,.005},{1,.35,.22,.095,.10,.021,.025,.009}};
  private sealed class Voice
  {
   internal bool on,release,hold;
   internal int note,p;
   internal double age,level,vel;
   internal readonly double[] a=new double[H],b=new double[H],ra=new double[H],rb=new double[H],amp=new double[H],decay=new double[H];
   internal double air,drift;
   internal uint rng;
  }
  private const int N=32,H=8;
  private readonly Voice[] voices=new Voice[N];
  private bool sustain;
  public double Rate=44100;
  public int Preset;
  public float Gain=.72f;

  public Piano()
  {
   for(int i=0;i<N;i++) voices[i]=new Voice();
  }

  public void Reset()
  {
   sustain=false;
   foreach(Voice v in voices) v.on=false;
  }

  public void Event(int status,int note,int value)
  {
   int type=status&0xF0;
   switch(type)
   {
    case 0x90: case 0x80:
     if(type==0x90&&value>0){Start(note,value);break;}
     // Note-off, or note-on with velocity 0, affects only unreleased voices of that note; with the
     // pedal down they are marked held and released when it lifts.
     for(int i=0;i<N;i++){var v=voices[i]; if(v.on&&v.note==note&&!v.release){ if(sustain)v.hold=true; else v.release=true;}} break;
    // Controller 64 is the sustain pedal, down at 64 or above; controllers 120 and 123 silence all
    // voices.
    case 0xB0: if(note==64){sustain=value>=64; if(!sustain)for(int i=0;i<N;i++)if(voices[i].hold){voices[i].release=true;voices[i].hold=false;}} else if(note==120||note==123)Reset(); break;
   }
  }

  private void Start(int n,int velocity)
  {
   Voice victim=null;
   // Retriggering a sounding note releases its old voice. A free voice is taken first; otherwise a
   // releasing voice beats a sounding one, and among equals the oldest wins.
   foreach(Voice v in voices)
   {
    if(v.on&&v.note==n&&!v.release){v.release=true;v.hold=false;}
    if(!v.on){if(victim==null||victim.on)victim=v;}
    else if(victim==null||(victim.on&&((v.release&&!victim.release)||(v.release==victim.release&&v.age>victim.age))))victim=v;
   }
   int p=Math.Max(0,Math.Min(3,Preset));
   // Equal temperament around A4: note 69 gives 440 Hz, and note 60 gives about 261.6 Hz.
   double f0=440*Math.Pow(2,(n-69)/12.0);
   victim.note=n;victim.p=p;victim.level=1;victim.age=0;victim.on=true;victim.release=false;victim.hold=false;
   victim.vel=Math.Pow(velocity/127.0,1.55);victim.air=0;victim.drift=440.0/Rate;
   victim.rng=(uint)(1234567+n*193+velocity*421+p*8761);
   for(int h=0;h<H;h++)
   {
    double harm=h+1;
    double inharm=p==2?.000025:(p==1?.0004:.0002);
    // Stretches partial h by sqrt(1+B(h²−1)); with B=0.0004, the eighth partial rises about 1.25%.
    double freq=f0*ratios[p,h]*Math.Sqrt(1+inharm*(harm*harm-1));
    double angle=TwoPi*freq/Rate;
    // (a,b) is a unit phasor rotated by this angle each sample, so Sample needs no trig per
    // partial.
    victim.a[h]=0;victim.b[h]=1;victim.ra[h]=Math.Cos(angle);victim.rb[h]=Math.Sin(angle);
    // Partials above 0.44 of the rate start silent; upper partials get louder with velocity.
    victim.amp[h]=freq>Rate*.44?0:gain[p,h]*(h==0?1:(.34+victim.vel*.87));
    double baseDecay = p==2 ? 1.6 : (p==1 ? 1.95 : (p==0 ? 1.12 : 1.38));
    // Higher partials die faster, and decay time halves every 74 semitones above note 60.
    double decaySeconds=baseDecay/(1+h*(p==2?.31:.52))*Math.Pow(2,(60-n)/74.0);
    victim.decay[h]=Math.Exp(-1/(Rate*decaySeconds));
   }
  }

  public void Sample(out float l,out float r)
  {
   double x=0,y=0;
   foreach(Voice v in voices)
   {
    if(!v.on)continue;
    double sig=0;int p=v.p;
    for(int h=0;h<H;h++)
    {
     double c=v.a[h]*v.ra[h]+v.b[h]*v.rb[h];
     v.b[h]=v.b[h]*v.ra[h]-v.a[h]*v.rb[h];v.a[h]=c;
     sig+=c*v.amp[h];v.amp[h]*=v.decay[h];
    }
    // A noise burst over the first 44 ms, smoothed through air and faded by a squared envelope.
    if(v.age<.044)
    {
     v.rng=v.rng*1664525u+1013904223u;
     // Maps the top 24 bits of the state to the range −1 to just under 1.
     double nv=((v.rng>>8)/8388608.0)-1;
     v.air+= .27*(nv-v.air);
     double env=1-(v.age/.044);
     sig+=v.air*env*env*(p==1?.12:(p==0?.044:.065))*(.33+v.vel);
    }
    // Preset 3 adds cubic saturation and a 2.2 Hz tremolo.
    if(p==3)sig=(sig-.095*sig*sig*sig)*(.91+.09*Math.Cos(TwoPi*2.2*v.age));
    // Linear attack lasting 1/180 s for preset 0 and 1/360 s otherwise.
    double att=Math.Min(1,v.age*(p==0?180:360));
    double s=sig*v.vel*v.level*att*.24;
    double pan=Math.Max(-.36,Math.Min(.36,(v.note-62)/77.0));
    x += s*(1-pan);y+=s*(1+pan);
    if(v.release)v.level-=v.level/(Rate*(p==2?.17:.099));
    v.age+=1/Rate;if(v.level<.00015||v.age>13)v.on=false;
   }
   x*=Gain;y*=Gain;
   // x/(1+0.27|x|) soft-limits the mix, keeping output below 1/0.27 in magnitude.
   l=(float)(x/(1+.27*Math.Abs(x)));r=(float)(y/(1+.27*Math.Abs(y)));
  }
 }

 public static class Samples
 {
  public static void Main(string[] args)
  {
   if(args.Length!=1)throw new ArgumentException("Pasta de saida");
   string dir=args[0];
   Directory.CreateDirectory(dir);
   for(int p=0;p<Piano.Names.Length;p++)
   {
    string path=Path.Combine(dir,Piano.Names[p]+" - C4 MIDI60.wav");
    var piano=new Piano{Preset=p,Gain=1};
    piano.Event(0x90,60,104);
    // Four seconds at 44100 Hz, with note-off at 2.5 s.
    int n=176400; short[] buffer=new short[n]; int peak=0;
    for(int i=0;i<n;i++)
    {
     if(i==110250)piano.Event(0x80,60,0);
     float l,r;piano.Sample(out l,out r);
     buffer[i]=(short)(32760f*(l+r)*.5f);
     peak=Math.Max(peak,Math.Abs((int)buffer[i]));
    }
    if(peak<1000)throw new Exception("WAV silencioso");
    using(var w=new BinaryWriter(new FileStream(path,FileMode.CreateNew)))
    {
     w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(36+n*2+68);
     w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(44100);w.Write(88200);w.Write((short)2);w.Write((short)16);
     w.Write(Encoding.ASCII.GetBytes("smpl"));w.Write(60);w.Write(0);w.Write(0);w.Write(22676);w.Write(60);for(int z=0;z<11;z++)w.Write(0);
     w.Write(Encoding.ASCII.GetBytes("data"));w.Write(n*2);
     // Scales the peak to 24575 and fades the last 400 samples to zero.
     for(int i=0;i<n;i++)w.Write((short)(buffer[i]*(24575.0/peak)*Math.Min(1,(n-1-i)/400.0)));
    }
    Console.WriteLine(Piano.Names[p]+" WAV OK");
   }
  }
 }
}
