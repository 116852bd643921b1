/*
 * Handles one output-listener pair. It tracks how fast the pair approaches or recedes to derive a
 * Doppler pitch. It then processes each buffer of the output for that listener: an optional pitch
 * shift with crossfades when shifting starts or stops, optional binaural spatialization, a volume
 * ramp, sanitizing and ducking. The result is mixed into the listener's mixer for the output's
 * inlet, or into the listener itself. FinalPitch stays 0 until UpdateParameters runs, and
 * ConsumeProcessAndMix reads it, so parameters are updated before mixing. The binaural effect is
 * created lazily and released by Dispose.
 */
using Elements.Assets;
using Elements.Core;
using SteamAudio;

namespace Awwdio;

internal class AudioOutputListenerContext : IDisposable
{
    public AudioOutput Output { get; private set; }

    public AudioSimulator System => Output.System;
    public AudioSpace Space => Output.Space;

    public Listener Listener { get; private set; }

    public float Velocity { get; private set; }
    public float DopplerPitch { get; private set; }
    public float FinalPitch { get; private set; }

    DateTime? lastTimestamp;
    float? lastDistance;

    public double DopplerTimeOffset { get; private set; }

    public AudioOutputListenerContext(AudioOutput output, Listener listener)
    {
        Output = output;
        Listener = listener;
    }

    float lastVolume = -1f;
    AutoDucker<StereoSample> ducker = new();

    public void UpdateParameters()
    {
        // Velocity is recomputed only when the space has integrated a new change; otherwise the
        // previous velocity is kept.
        if(lastTimestamp != Space.LatestIntegratedChangeTimestamp)
        {
            var distance = MathX.Distance(Listener.Transform.position, Output.Transform.position);
            if(lastDistance != null)
            {
                var elapsedSeconds = (Space.LatestIntegratedChangeTimestamp - lastTimestamp!.Value).TotalSeconds;
                // Velocity is positive when the pair approaches. For example, a distance going
                // from 10 to 9 over 0.5 s gives 2 units per second.
                Velocity = (float)((lastDistance.Value - distance) / elapsedSeconds);
            }
            else
            {
                Velocity = 0;
            }
            lastDistance = distance;
            lastTimestamp = Space.LatestIntegratedChangeTimestamp;
        }

        // With an inverse speed of sound of 1/343 and a strength of 1, approaching at 34.3 gives a
        // pitch of 1.1. The 0.125 floor keeps fast recession from driving the pitch to zero or
        // below.
        DopplerPitch = 1f + Velocity * Space.InverseSpeedOfSound * Output.DopplerStrength;
        DopplerPitch = MathX.Max(0.125f, DopplerPitch);

        // Accumulates how far playback drifts from real time: each update adds DeltaTime × (1 −
        // pitch). For example, pitch 1.1 over 0.1 s subtracts 0.01.
        DopplerTimeOffset += System.DeltaTime - System.DeltaTime * DopplerPitch;

        FinalPitch = DopplerPitch * Output.Pitch;
        FinalPitch = MathX.Clamp(FinalPitch, 0.01f, 100f);
    }

    BufferPitcher<StereoSample>? bufferPitcher;
    bool pitchShiftActive = false;
    public void ConsumeProcessAndMix(AudioBuffer buffer, float targetVolume)
    {
        // apply doppler & pitch
        bool activatingPitchShift = MathX.Abs(1f - FinalPitch) > 0.001f;

        if (activatingPitchShift || pitchShiftActive)
        {
            bufferPitcher ??= new(System.SampleRate);
            // The window is a fiftieth of the sample rate, e.g. 960 samples at 48000, and an
            // eighth of it (120) is used for crossfading.
            bufferPitcher.WindowSize = System.SampleRate / 50f;
            bufferPitcher.CrossfadeSamples = bufferPitcher.WindowSize / 8f;
            bufferPitcher.RelativeSpeed = FinalPitch;

            // A crossfade happens only on the buffer where the active state flips.
            bool crossFade = activatingPitchShift != pitchShiftActive;

            var output = buffer.Data.AsStereoBuffer();

            if (crossFade)
            {
                // The dry signal is copied to the stack so the shifted and unshifted versions can
                // be blended sample by sample.
                Span<StereoSample> unprocessed = stackalloc StereoSample[output.Length];

                output.CopyTo(unprocessed);

                bufferPitcher.ApplyShift(output);

                float fadeStep = 1f / output.Length;

                // cross fade logic
                if (activatingPitchShift)
                {
                    // Fades in: the buffer starts fully dry and ends almost fully shifted.
                    for (int i = 0; i < output.Length; i++)
                    {
                        output[i] = unprocessed[i].LerpTo(output[i], i * fadeStep);
                    }
                }
                else
                {
                    // Fades out: the buffer starts shifted and ends almost fully dry.
                    for (int i = 0; i < output.Length; i++)
                    {
                        output[i] = output[i].LerpTo(unprocessed[i], i * fadeStep);
                    }
                }
            }
            else
            {
                bufferPitcher.ApplyShift(output);
            }

            pitchShiftActive = activatingPitchShift;
        }

        // apply spatialization
        if (Output.SpatialBlend > 0 && Output.Spatialize)
        {
            EnsureBinauralEffect();
            binauralEffect!.Spatialize(buffer.Data);
        }

        // A negative lastVolume marks the first buffer, which starts at the target volume with no
        // ramp.
        if (lastVolume < 0) lastVolume = targetVolume;

        // The gain ramps linearly over buffer.Length samples. For example, with 4 samples going
        // from 0.5 to 1, the gains are 0.5, 0.625, 0.75 and 0.875, and the next buffer starts at
        // 1.
        float step = 1f / buffer.Length;
        float f = 0f;

        for (int i = 0; i < buffer.Length; i++)
        {
            buffer.Data[i] *= MathX.LerpUnclamped(lastVolume, targetVolume, f);
            f += step;
        }

        lastVolume = targetVolume;

        BufferSanitizer.SanitizeBuffer(buffer.Data);

        ducker.AutoDuck(buffer.Data.AsStereoBuffer());

        // If the listener has a mixer for this output's inlet, the buffer goes through it;
        // otherwise it goes straight to the listener.
        var mixer = Listener.GetMixer(Output.Inlet);
        if (mixer is null)
        {
            Listener.ConsumeAndMix(buffer);
        }
        else
        {
            mixer.ConsumeAndMix(Listener, buffer);
        }
    }

    BinauralEffect? binauralEffect;

    private void EnsureBinauralEffect()
    {
        if (binauralEffect is not null) return;
        binauralEffect = System.SteamAudio.CreateBinauralEffect(this);
    }

    public void Dispose()
    {
        ClearSteamAudioData();
    }

    /// <summary>
    /// Releases the binaural effect; the next spatialized buffer recreates it through
    /// EnsureBinauralEffect.
    /// </summary>
    public void ClearSteamAudioData()
    {
        binauralEffect?.Dispose();
        binauralEffect = null;
    }
}
