/*
 * Synthesizes the repulsion sound as 35280 float samples, which is 0.8 s at 44100 Hz. It mixes a
 * falling-pitch sine, a half-phase undertone and two low-pass noise layers, then applies an attack
 * ramp and an end fade. The fixed random seed makes every call produce identical samples.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace PRIRONOR.Magic.Definitions
{
    internal static class RepulsionSoundRules
    {
        internal const int SampleRate = 44100;
        internal const double Duration = .8;

        internal static float[] CreateSamples()
        {
            int n = (int)(SampleRate*Duration); float[] samples = new float[n];
            System.Random r = new System.Random(7391); double phase=0, low=0, body=0;
            for(int i=0;i<n;i++)
            {
                // Dividing by n − 1 makes p reach exactly 1 on the last sample, so the fade ends
                // at 0.
                double t=i/(double)SampleRate; double p=i/(double)(n-1);
                // The two running averages act as low-pass filters on the noise. The smaller
                // coefficient gives the slower, lower layer.
                double noise=r.NextDouble()*2-1; low+=(noise-low)*.045; body+=(noise-body)*.22;
                // Pitch glides from 180 Hz at the start toward 42 Hz. The phase is accumulated so
                // the glide stays continuous.
                double f=42+138*Math.Exp(-t*14); phase+=2*Math.PI*f/SampleRate;
                double tone=Math.Sin(phase)*Math.Exp(-t*7), under=Math.Sin(phase*.5)*Math.Exp(-t*5);
                double sand=(noise-low)*Math.Exp(-t*40), rasp=body*Math.Exp(-t*4.5);
                // The sound ramps up over the first 6 ms and fades out over the final 12% of
                // samples.
                double attack=Math.Min(1,t/.006), fade=Math.Min(1,(1-p)/.12);
                // The mix is hard-clipped to ±0.92.
                samples[i]=(float)Math.Max(-.92,Math.Min(.92,(tone*.56+under*.18+sand*.22+rasp*.65)*attack*fade));
            }
            return samples;
        }
    }
}
