/*
 * Converts between the live sample model (Sample, CompoundData, AreaData and the chart axes) and
 * the serializable ProjectData tree, and reads or writes that tree as XML. BuildFromApp copies
 * samples, compounds and areas into ProjectSample, ProjectCompound and ProjectArea objects, along
 * with the axis limits. ApplyToApp does the reverse: it replaces the target list and resets the
 * axes. In both directions, areas per compound are capped at
 * CompoundData.GetConfiguredMaxAreaCount, and areas are regenerated from the compound's own time
 * range when none are stored. SaveToFile goes through AtomicFile, so a failed save leaves any
 * earlier file in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    public static class ProjectIO
    {
        // キャッシュ反映：アプリ上のデータからProjectDataを作る
        public static ProjectData BuildFromApp(System.Collections.Generic.List<Sample> samples, Arction.Wpf.Charting.Axes.AxisX axisX, Arction.Wpf.Charting.Axes.AxisY axisY)
        {
            // Axis limits are copied only for the axes supplied; a null axis leaves the
            // ProjectData defaults in the saved data.
            ProjectData pd = new ProjectData();

            if (axisX != null)
            {
                pd.AxisXMin = axisX.Minimum;
                pd.AxisXMax = axisX.Maximum;
            }
            if (axisY != null)
            {
                pd.AxisYMin = axisY.Minimum;
                pd.AxisYMax = axisY.Maximum;
            }

            // With no sample list, the result still carries the axis limits but has no samples.
            if (samples == null) return pd;

            foreach (var s in samples)
            {
                if (s == null) continue;

                var ps = new ProjectSample { Name = s.Name, GroupName = s.GroupName, CalibrationConcentration = s.CalibrationConcentrationText };

                if (s.Data != null)
                {
                    foreach (var cd in s.Data)
                    {
                        if (cd == null) continue;

                        var pc = new ProjectCompound();

                        // 基本
                        if (cd.Compound != null)
                        {
                            pc.Id = cd.Compound.Id;
                            pc.CompoundName = cd.Compound.Name;
                        }
                        else
                        {
                            // A compound without a Compound reference is saved with Id 0 and no
                            // CompoundName; ApplyToApp then falls back to DisplayName when it
                            // rebuilds the Compound.
                            pc.Id = 0;
                            pc.CompoundName = null;
                        }
                        pc.DisplayName = cd.Name;
                        pc.TimeFrom = cd.TimeFrom;
                        pc.TimeMiddle = cd.TimeMiddle;
                        pc.TimeTo = cd.TimeTo;
                        pc.Integral = cd.Integral;
                        pc.RT = cd.RT;
                        pc.Maxvalue = cd.Maxvalue;
                        pc.RT_From = cd.RT_From;
                        pc.RT_To = cd.RT_To;
                        pc.RT_From_y = cd.RT_From_y;
                        pc.RT_To_y = cd.RT_To_y;
                        pc.Peak_Width = cd.Peak_Width;
                        pc.Baseline = cd.Baseline;
                        pc.Hantei = cd.Hantei;
                        pc.Comment = cd.Comment;
                        pc.Comment2 = cd.Comment2;
                        pc.Status = cd.Status;
                        // A new list is made so the saved copy does not share the live compound's
                        // list; a null list becomes an empty one.
                        pc.AdditionalComments = cd.AdditionalComments == null
                            ? new List<string>()
                            : new List<string>(cd.AdditionalComments);
                        pc.Ja = cd.Ja;
                        // What is saved is HasPeakJudgementInput, not PeakJudgementTouched, so the
                        // file records what that property reports at save time; ApplyToApp reads
                        // it back into PeakJudgementTouched.
                        pc.PeakJudgementTouched = cd.HasPeakJudgementInput;
                        pc.Q1 = cd.Q1;
                        pc.Q2 = cd.Q2;
                        pc.Q3 = cd.Q3;
                        pc.XicTimeAxisAligned = cd.XicTimeAxisAligned;
                        pc.Chromato_color = cd.Chromato_color;
                        pc.Alignment = cd.Alignment;
                        pc.Alignmentt = cd.Alignmentt;
                        pc.Y_Alignment = cd.Y_Alignment;
                        pc.Y_Alignmentt = cd.Y_Alignmentt;
                        pc.Smoothing = cd.Smoothing;
                        pc.Chromato_line = cd.Chromato_line;
                        pc.ISTD = cd.ISTD;
                        pc.Samplename = cd.Samplename;
                        pc.Area_value = cd.Area_value;
                        pc.Intensity_threshold = cd.Intensity_threshold;
                        pc.Calib = cd.Calib;
                        pc.IsChecked = cd.IsChecked;
                        // This changes the live CompoundData, not just the copy. A compound with
                        // no areas but a positive time range (e.g. TimeFrom 1.2, TimeTo 1.5) has
                        // its Areas rebuilt from its current result before saving. A range with
                        // TimeTo <= TimeFrom leaves Areas empty.
                        if ((cd.Areas == null || cd.Areas.Count == 0) && cd.TimeTo > cd.TimeFrom)
                        {
                            cd.ReplaceAreasWithCurrentResult();
                        }

                        if (cd.Areas != null)
                        {
                            // Only the first maxAreaCount areas, in list order, are written; with
                            // a limit of 3 and 5 areas, areas 4 and 5 are left out of the file.
                            int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                            int savedAreaCount = 0;
                            foreach (var area in cd.Areas)
                            {
                                if (savedAreaCount >= maxAreaCount) break;
                                savedAreaCount++;
                                pc.Areas.Add(new ProjectArea
                                {
                                    TimeFrom = area.TimeFrom,
                                    TimeTo = area.TimeTo,
                                    Integral = area.Integral,
                                    RT = area.RT,
                                    Maxvalue = area.Maxvalue,
                                    RT_From = area.RT_From,
                                    RT_To = area.RT_To,
                                    RT_From_y = area.RT_From_y,
                                    RT_To_y = area.RT_To_y,
                                    Peak_Width = area.Peak_Width,
                                    Baseline = area.Baseline,
                                    Ja = area.Ja,
                                    Area_value = area.Area_value,
                                    Intensity_threshold = area.Intensity_threshold
                                });
                            }
                        }

                        // 波形（必要なら保存）
                        if (cd.SeriesPoints != null && cd.SeriesPoints.Length > 0)
                        {
                            // Points are split into parallel X and Y arrays of equal length. A
                            // null or empty point array leaves XValues and YValues as
                            // ProjectCompound initialises them.
                            var len = cd.SeriesPoints.Length;
                            pc.XValues = new double[len];
                            pc.YValues = new double[len];
                            for (int i = 0; i < len; i++)
                            {
                                pc.XValues[i] = cd.SeriesPoints[i].X;
                                pc.YValues[i] = cd.SeriesPoints[i].Y;
                            }
                        }

                        ps.Compounds.Add(pc);
                    }
                }

                pd.Samples.Add(ps);
            }

            return pd;
        }

        // キャッシュ読込：ProjectDataからアプリ上のデータへ反映
        public static void ApplyToApp(ProjectData project, System.Collections.Generic.List<Sample> samplesTarget, Arction.Wpf.Charting.Axes.AxisX axisX, Arction.Wpf.Charting.Axes.AxisY axisY)
        {
            // If either the project or the target list is null, nothing is changed, including the
            // axes.
            if (project == null || samplesTarget == null) return;

            // Existing samples are discarded, so loading replaces the list rather than merging
            // into it.
            samplesTarget.Clear();

            foreach (var ps in project.Samples)
            {
                var list = new List<CompoundData>();

                foreach (var pc in ps.Compounds)
                {
                    // The name falls back from CompoundName to DisplayName to an empty string,
                    // which covers compounds saved without a Compound.
                    var cpd = new Compound(pc.CompoundName ?? pc.DisplayName ?? "", pc.Id);
                    // This is worked out before construction because, when the file has no
                    // explicit flag, it is inferred from the saved times, Ja and areas.
                    bool peakJudgementTouched = GetRestoredPeakJudgementTouched(pc);
                    var cd = new CompoundData(cpd)
                    {
                        TimeFrom = pc.TimeFrom,
                        TimeMiddle = pc.TimeMiddle,
                        TimeTo = pc.TimeTo,
                        Integral = pc.Integral,
                        RT = pc.RT,
                        Maxvalue = pc.Maxvalue,
                        RT_From = pc.RT_From,
                        RT_To = pc.RT_To,
                        RT_From_y = pc.RT_From_y,
                        RT_To_y = pc.RT_To_y,
                        Peak_Width = pc.Peak_Width,
                        Baseline = pc.Baseline,
                        Hantei = pc.Hantei,
                        Comment = pc.Comment,
                        Comment2 = pc.Comment2,
                        Status = pc.Status,
                        AdditionalComments = pc.AdditionalComments == null
                            ? new List<string>()
                            : new List<string>(pc.AdditionalComments),
                        Ja = pc.Ja,
                        PeakJudgementTouched = peakJudgementTouched,
                        Q1 = pc.Q1,
                        Q2 = pc.Q2,
                        Q3 = pc.Q3,
                        XicTimeAxisAligned = pc.XicTimeAxisAligned,
                        Chromato_color = pc.Chromato_color,
                        Alignment = pc.Alignment,
                        Alignmentt = pc.Alignmentt,
                        Y_Alignment = pc.Y_Alignment,
                        Y_Alignmentt = pc.Y_Alignmentt,
                        Smoothing = pc.Smoothing,
                        Chromato_line = pc.Chromato_line,
                        ISTD = pc.ISTD,
                        Samplename = pc.Samplename,
                        Area_value = pc.Area_value,
                        Intensity_threshold = pc.Intensity_threshold,
                        Calib = pc.Calib,
                        IsChecked = pc.IsChecked,
                        Name = pc.DisplayName
                    };

                    // Stored areas take priority: the list is cleared, refilled up to the
                    // configured limit, and the compound's summary fields are then set from them
                    // by ApplyAreasToSummary. With no stored areas, a compound whose TimeTo is
                    // greater than TimeFrom gets areas built from its restored result, as
                    // BuildFromApp does when saving.
                    if (pc.Areas != null && pc.Areas.Count > 0)
                    {
                        // The list is cleared first so any areas present from construction are not
                        // kept alongside the restored ones.
                        cd.Areas.Clear();
                        int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                        int restoredAreaCount = 0;
                        foreach (var area in pc.Areas)
                        {
                            if (restoredAreaCount >= maxAreaCount) break;
                            restoredAreaCount++;
                            cd.Areas.Add(new AreaData
                            {
                                TimeFrom = area.TimeFrom,
                                TimeTo = area.TimeTo,
                                Integral = area.Integral,
                                RT = area.RT,
                                Maxvalue = area.Maxvalue,
                                RT_From = area.RT_From,
                                RT_To = area.RT_To,
                                RT_From_y = area.RT_From_y,
                                RT_To_y = area.RT_To_y,
                                Peak_Width = area.Peak_Width,
                                Baseline = area.Baseline,
                                Ja = area.Ja,
                                Area_value = area.Area_value,
                                Intensity_threshold = area.Intensity_threshold
                            });
                        }
                        cd.ApplyAreasToSummary();
                    }
                    else if (cd.TimeTo > cd.TimeFrom)
                    {
                        cd.ReplaceAreasWithCurrentResult();
                    }

                    // The flag is assigned again after the area steps so the check below sees the
                    // restored value even if those calls set it differently.
                    cd.PeakJudgementTouched = peakJudgementTouched;
                    // When the compound reports no peak judgement input, a Ja of "5" on the
                    // compound is reset to "0" with Status cleared, and each non-null area with Ja
                    // "5" is also reset to "0". Other Ja values are left as loaded.
                    if (!cd.HasPeakJudgementInput)
                    {
                        if (cd.Ja == "5")
                        {
                            cd.Ja = "0";
                            cd.Status = "";
                        }

                        if (cd.Areas != null)
                        {
                            foreach (var area in cd.Areas)
                            {
                                if (area != null && area.Ja == "5")
                                {
                                    area.Ja = "0";
                                }
                            }
                        }
                    }

                    // 波形：SeriesPoints に入れる
                    if (pc.XValues != null && pc.YValues != null && pc.XValues.Length == pc.YValues.Length)
                    {
                        // The waveform is restored only when both arrays exist and have equal
                        // length; otherwise SeriesPoints keeps whatever value CompoundData starts
                        // with.
                        var len = pc.XValues.Length;
                        var pts = new Arction.Wpf.Charting.SeriesPoint[len];
                        for (int i = 0; i < len; i++)
                        {
                            pts[i].X = pc.XValues[i];
                            pts[i].Y = pc.YValues[i];
                        }
                        cd.SeriesPoints = pts;
                    }

                    list.Add(cd);
                }

                // GroupName and CalibrationConcentrationText override the Sample's own values only
                // when the file has them (a non-blank group, a non-null concentration).
                // FillMissingCalibrationConcentration and UpdateMap then run after the compounds
                // and these fields are in place.
                var s = new Sample(ps.Name, list);
                if (!string.IsNullOrWhiteSpace(ps.GroupName))
                {
                    s.GroupName = ps.GroupName;
                }
                if (ps.CalibrationConcentration != null)
                {
                    s.CalibrationConcentrationText = ps.CalibrationConcentration;
                }
                s.FillMissingCalibrationConcentration();
                s.UpdateMap();
                samplesTarget.Add(s);
            }

            // 軸戻し
            if (axisX != null)
            {
                // The axes are set from the file even when it held no limits, in which case the
                // ProjectData defaults are applied.
                axisX.Minimum = project.AxisXMin;
                axisX.Maximum = project.AxisXMax;
            }
            if (axisY != null)
            {
                axisY.Minimum = project.AxisYMin;
                axisY.Maximum = project.AxisYMax;
            }
        }

        /// <summary>
        /// Serialization writes into AtomicFile's temporary file. If XmlSerializer throws partway,
        /// an existing file at filePath is left unchanged and the exception reaches the caller.
        /// </summary>
        public static void SaveToFile(ProjectData project, string filePath)
        {
            var xs = new XmlSerializer(typeof(ProjectData));
            AtomicFile.Write(filePath, stream =>
            {
                xs.Serialize(stream, project);
            });
        }

        /// <summary>
        /// There is no recovery here: a missing file or XML that cannot be deserialized throws to
        /// the caller.
        /// </summary>
        public static ProjectData LoadFromFile(string filePath)
        {
            var xs = new XmlSerializer(typeof(ProjectData));
            using (var fs = File.OpenRead(filePath))
            {
                return (ProjectData)xs.Deserialize(fs);
            }
        }

        /// <summary>
        /// Decides PeakJudgementTouched for a loaded compound, and an explicit saved value is
        /// returned as is. Without one, it returns true if the compound or any non-null area has
        /// TimeTo greater than TimeFrom or Ja equal to "4", and false otherwise. For example, a
        /// compound with times 0 and 0 and Ja "0", but one area spanning 2.0 to 2.4, gives true.
        /// </summary>
        private static bool GetRestoredPeakJudgementTouched(ProjectCompound compound)
        {
            if (compound.PeakJudgementTouched.HasValue)
            {
                return compound.PeakJudgementTouched.Value;
            }

            // Compatibility with caches written before PeakJudgementTouched existed.
            if (compound.TimeTo > compound.TimeFrom || compound.Ja == "4")
            {
                return true;
            }

            if (compound.Areas != null)
            {
                foreach (var area in compound.Areas)
                {
                    if (area != null &&
                        (area.TimeTo > area.TimeFrom || area.Ja == "4"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
