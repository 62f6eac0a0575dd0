/*
 * Maps a raw progress value into a sub-range through the linear form offset + koeficient * value,
 * and carries the IProgress target and a cancel flag; e.g. koeficient 0.5 and offset 50 map 20 to
 * 60.
 */
using System;

namespace ALVOTOR.Communication
{
    public class ProgressValue
    {
        public IProgress<double> progress;
        public bool cancel = false;
        public double koeficient = 1;
        public double offset = 0;

        public ProgressValue(IProgress<double> progress)
        {
            this.progress = progress;
            cancel = false;
        }
        public void SetRange(double koeficient, double offset)
        {
            this.koeficient = koeficient;
            this.offset = offset;
        }
        public double GetValue(double value)
        {
            return offset + koeficient * value;

        }
    }
}
