using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Channels.Transform;
using SolmeLix.Channels;
using SolmeLix.Utils;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// 
    /// </summary>
    public class TransformOrientation : Transform
    {
        /// <summary>
        /// Order matters: output channel i takes the i-th name and the i-th input as its source, so
        /// input 0 drives PHI, 1 drives THETA and 2 drives PSI.
        /// </summary>
        private static string[] sEulerNames = { "PHI", "THETA", "PSI" };

        /// <summary>
        /// 
        /// </summary>
        public TransformOrientation()
        {
            Name = "Orientation";
        }

        /// <summary>
        /// This Transform uses 4 input Orientation Channels to produce 3 Angle channels.
        /// This Transform must have 4 input channels
        /// and produce 3 output channels.
        /// </summary>
        /// <param name="transformInputChans"></param>
        /// <param name="outputGUIDs"></param>
        public override void ConfigureTransform(List<Channel> transformInputChans, List<Guid> outputGUIDs)
        {
            // Custom ids are used when the id count is a non-zero multiple of 3; an empty list
            // gives fresh ids.
            bool custom = (outputGUIDs.Count > 0 && outputGUIDs.Count % 3 == 0);

            if (!Initialized)
            {
                // Three angles need four quaternion inputs (W, X, Y, Z), hence the name count plus
                // one.
                SetInputChannelCounts(sEulerNames.Length + 1);     // number of production input channels; either empty or set by application
                SetOutputChannelCounts(3);    // number of production output channels; either empty or set by application

                foreach (var input in transformInputChans)
                {
                    AddIChan(input);
                }

                // Connect input channels to an output channel for each of the 3 angles
                for (int i = 0; i < sEulerNames.Length; i++)
                {
                    var oChan = new ChannelTransform(InputChannels[i], sEulerNames[i], Units.DEGS);
                    oChan.Type = ChannelTypes.UNKNOWN;
                    oChan.Name = sEulerNames[i];
                    oChan.InternalName = "ANGLE_" + sEulerNames[i];
                    if (custom)
                    {
                        // Only the first three ids are used even when more are supplied.
                        oChan.Id = outputGUIDs[i];
                    }
                    AddOChan(oChan);

                    // Map outputchannel to inputchannels
                    ChannelParentMap.Add(oChan.Id, InputChans.Keys.ToArray());
                }

                Initialized = true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override bool VerifyChanConfiguration()
        {
            // Sizes are checked here rather than in ConfigureTransform, so a wrong input count is
            // only caught at verification.
            if (InputChannels.Count != 4 || OutputChannels.Count != 3)
            {
                throw new Exceptions.TransformChainException
                    ($"Error: Input channel count must be 4, output channel count must be 3.");
            }

            // Check that all input channels are the correct type
            foreach (var IChan in InputChannels)
            {
                if (IChan.Type != ChannelTypes.ORIENTATION)
                {
                    throw new Exceptions.TransformChainException($"Error: Channel {IChan.Id} is the wrong type, input channels must be of type ORIENTATION");
                }
            }
            return true;
        }

        /// <summary>
        /// Calculates Euler angles from 4 input orientation channels (quaternions).
        /// The angles PHI, THETA and PSI are stored in the three output channels.
        /// </summary>
        public override void ProcessData()
        {
            // Input 0 sets the sample count; the other three inputs must hold at least as many
            // samples or the indexing below throws.
            for (int s = 0; s < InputChannels[0].Samples.Count; s++)
            {
                // calc angles per sample
                // 
                //  q1, q2, q3, q4, are the original quaternion component channels
                // 
                //	 The conjugates to these inputs must be taken on them before Euler angle calculation
                double q1, q2, q3, q4;
                {
                    q1 = InputChannels[0].Samples[s];      // W component
                    // Negating X, Y and Z gives the conjugate, which for a unit quaternion is its
                    // inverse, so the angles describe the opposite rotation.
                    q2 = -InputChannels[1].Samples[s];      // X component
                    q3 = -InputChannels[2].Samples[s];      // Y component
                    q4 = -InputChannels[3].Samples[s];      // Z component
                }

                // First computes the appropriate terms for input to the three euler computations...
                double eqterm11 = (2 * (q1 * q1)) - 1 + (2 * (q2 * q2));      // since q1*q1+q2*q2+q3*q3+q4*q4=1
                // The eqterm names follow rotation-matrix entries; eqterm11 and eqterm33 use the
                // unit-norm identity and are only right for normalised inputs.
                double eqterm21 = (2 * ((q2 * q3) - (q1 * q4)));
                double eqterm31 = (2 * ((q2 * q4) + (q1 * q3)));
                double eqterm32 = (2 * ((q3 * q4) - (q1 * q2)));

                double eqterm33 = (2 * (q1 * q1)) - 1 + (2 * (q4 * q4));      // since q1*q1+q2*q2+q3*q3+q4*q4=1

                // Now the real equations...
                double phi = Math.Atan2(eqterm32, eqterm33) * (180 / Math.PI);
                // Atan(x / Sqrt(1 - x*x)) equals Asin(x); when |eqterm31| reaches 1 (pitch of
                // ±90°) the divisor is zero and drift past 1 gives NaN. Example: eqterm31 = 0.5
                // gives theta = -30°.
                double theta = -Math.Atan(eqterm31 / Math.Sqrt(1 - eqterm31 * eqterm31)) * (180 / Math.PI);
                double psi = Math.Atan2(eqterm21, eqterm11) * (180 / Math.PI);

                // One output sample per input sample, so all three angle channels keep the input's
                // length and timing.
                OutputChannels[0].AddSample(phi, false, true);
                OutputChannels[1].AddSample(theta, false, true);
                OutputChannels[2].AddSample(psi, false, true);
            }
        }
    }
}
