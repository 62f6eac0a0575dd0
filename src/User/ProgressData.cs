/*
 * Immutable scale, offset and caption that a progress window uses to map a 0..1 value onto its
 * bar.
 */
namespace ALVOTOR.User
{
    public class ProgressData
    {
        public double koef { get; }
        public double offset { get; }
        public string text { get; }
        public ProgressData(double koef, double offset, string text)
        {
            this.koef = koef;
            this.offset = offset;
            this.text = text;
        }
    }
}
