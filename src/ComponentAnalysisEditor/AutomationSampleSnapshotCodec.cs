using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ComponentAnalysisEditor
{
    // Carries MCAT's analysed samples over the pipe to MCAT.Assistant.exe: names, groups, compounds, comments and peak areas
    // (every public text, number and flag of CompoundData and AreaData); chromatogram traces stay in MCAT.
    internal static class AutomationSampleSnapshotCodec
    {
        internal static AutomationSampleSnapshot Capture(List<Sample> samples, Func<Sample, string> idFactory,
            Func<Sample, string> sourceIdentity, string fingerprint, string summaryToken, string pickExplanation)
        {
            return new AutomationSampleSnapshot
            {
                Fingerprint = fingerprint,
                SummaryToken = summaryToken,
                PickExplanation = pickExplanation,
                Samples = samples.Select(sample => new AutomationSampleDto
                {
                    Id = idFactory(sample),
                    SourceIdentity = sourceIdentity(sample),
                    Name = sample.Name,
                    GroupName = sample.GroupName,
                    CalibrationConcentrationText = sample.CalibrationConcentrationText,
                    Data = sample.Data.Select(data => new AutomationCompoundDataDto
                    {
                        Compound = data.Compound == null ? null : new AutomationCompoundDto { Id = data.Compound.Id, Name = data.Compound.Name },
                        Scalars = Read(data),
                        PeakJudgementTouched = data.PeakJudgementTouched,
                        AdditionalComments = data.AdditionalComments,
                        Areas = (data.Areas ?? new List<AreaData>()).Select(area => new AutomationAreaDto { Scalars = Read(area) }).ToList()
                    }).ToList()
                }).ToList()
            };
        }

        internal static List<Sample> Restore(AutomationSampleSnapshot snapshot)
        {
            return snapshot.Samples.Select(dto =>
            {
                var data = (dto.Data ?? new List<AutomationCompoundDataDto>()).Select(item =>
                {
                    var compound = new CompoundData(item.Compound == null ? null : new Compound(item.Compound.Name, item.Compound.Id));
                    Write(compound, item.Scalars);
                    compound.PeakJudgementTouched = item.PeakJudgementTouched == true;
                    compound.AdditionalComments = item.AdditionalComments ?? new List<string>();
                    compound.Areas = (item.Areas ?? new List<AutomationAreaDto>()).Select(area =>
                    {
                        var restored = new AreaData();
                        Write(restored, area.Scalars);
                        return restored;
                    }).ToList();
                    return compound;
                }).ToList();
                return new Sample(dto.Name, data)
                {
                    GroupName = dto.GroupName,
                    CalibrationConcentrationText = dto.CalibrationConcentrationText
                };
            }).ToList();
        }

        private static IEnumerable<PropertyInfo> Scalars(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 &&
                (p.PropertyType == typeof(string) || p.PropertyType == typeof(double) || p.PropertyType == typeof(int) || p.PropertyType == typeof(bool)));
        }

        private static Dictionary<string, string> Read(object item)
        {
            return Scalars(item.GetType()).ToDictionary(p => p.Name, p =>
            {
                object value = p.GetValue(item);
                return value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            });
        }

        private static void Write(object item, Dictionary<string, string> values)
        {
            if (values == null) return;
            foreach (PropertyInfo property in Scalars(item.GetType()))
            {
                string text;
                if (values.TryGetValue(property.Name, out text))
                    property.SetValue(item, Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }

    [Serializable]
    public sealed class AutomationSampleSnapshot
    {
        public List<AutomationSampleDto> Samples { get; set; }
        public string Fingerprint { get; set; }
        public string SummaryToken { get; set; }
        public string PickExplanation { get; set; }
    }

    [Serializable]
    public sealed class AutomationSampleDto
    {
        public string Id { get; set; }
        public string SourceIdentity { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string CalibrationConcentrationText { get; set; }
        public List<AutomationCompoundDataDto> Data { get; set; }
    }

    [Serializable]
    public sealed class AutomationCompoundDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public sealed class AutomationCompoundDataDto
    {
        public AutomationCompoundDto Compound { get; set; }
        public Dictionary<string, string> Scalars { get; set; }
        public bool? PeakJudgementTouched { get; set; }
        public List<string> AdditionalComments { get; set; }
        public List<AutomationAreaDto> Areas { get; set; }
    }

    [Serializable]
    public sealed class AutomationAreaDto
    {
        public Dictionary<string, string> Scalars { get; set; }
    }
}
