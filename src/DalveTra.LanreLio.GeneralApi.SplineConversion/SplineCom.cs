using DalveTra.LanreLio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalveTra.LanreLio.GeneralApi.SplineConversion
{
    public class SplineCom
    {
        private LanreLioG2Cmd lanreLioG2;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="meQuerySet">The query set for the query</param>
        public SplineCom(LanreLioQuerySet meQuerySet)
        {
            lanreLioG2 = new LanreLioG2Cmd(meQuerySet);
        }

        /// <summary>
        /// Downloads the data
        /// </summary>
        /// <param name="address">Address of the device</param>
        /// <param name="parameterId">Parameter to query</param>
        /// <param name="instance">Instance to query</param>
        /// <param name="splineSets">The values to set</param>
        public void Download(byte? address, ushort parameterId, byte instance, List<SplineSet> splineSets)
        {
            // Each set takes six floats, so a list of 100 sets needs 600 floats (2400 bytes), held
            // on the heap whatever the list's length.
            Span<float> data = new float[splineSets.Count * SplineSet.NrOfElements];
            for (int i= 0; i < splineSets.Count; i++)
            {
                // Each set writes into its own fixed six-float slice, so set i fills floats i*6
                // through i*6+5.
                splineSets[i].Serialize(data.Slice(i * SplineSet.NrOfElements, SplineSet.NrOfElements));
            }
            lanreLioG2.SetBigData(address, parameterId, instance, LanreLioG2Cmd.MeParType.None, data.ToArray(), null);
        }

        /// <summary>
        /// Uploads the data
        /// </summary>
        /// <param name="address">Address of the device</param>
        /// <param name="parameterId">Parameter to query</param>
        /// <param name="instance">Instance to query</param>
        /// <returns>SplineSet data</returns>
        public List<SplineSet> Upload(byte? address, ushort parameterId, byte instance)
        {
            float[] input = lanreLioG2.GetBigData(address, parameterId, instance, LanreLioG2Cmd.MeParType.None, null, 0);
            Span<float> data = new Span<float>(input);
            // The device data must split into whole six-float records; a partial record means a
            // wrong length, so it is rejected rather than cut short.
            if (data.Length % SplineSet.NrOfElements != 0)
                throw new FormatException($"Number of float values {data.Length}, Expected a multiple of {SplineSet.NrOfElements}");
            int nrOfSets = data.Length / SplineSet.NrOfElements;
            List<SplineSet> result = new List<SplineSet>();

            for (int i = 0; i < nrOfSets; i++)
            {
                // Each slice holds exactly NrOfElements floats, which DeserializeUpdate requires.
                result.Add(new SplineSet(data.Slice(i * SplineSet.NrOfElements, SplineSet.NrOfElements)));
            }
            return result;
        }
    }
}
