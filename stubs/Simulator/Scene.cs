// The simulated instrument: its world, read from the text file Simulator.scene in the current folder.
// One item a line: a keyword and its values, separated by blanks; '#' starts a comment. The README lists the lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Simulator
{
    public class Scene
    {
        private readonly List<string[]> lines = new List<string[]>();

        public Scene(IEnumerable<string> text)
        {
            foreach (string line in text)
            {
                string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0) lines.Add(words);
            }
        }

        public static Scene Load()
        {
            return new Scene(File.Exists("Simulator.scene") ? File.ReadAllLines("Simulator.scene") : new string[0]);
        }

        /// <summary>All lines with this keyword, without the keyword.</summary>
        public List<string[]> All(string keyword)
        {
            return lines.Where(w => w[0] == keyword).Select(w => w.Skip(1).ToArray()).ToList();
        }

        /// <summary>The first line with this keyword, without the keyword, or null.</summary>
        public string[] Line(string keyword)
        {
            return All(keyword).FirstOrDefault();
        }

        public bool Has(string keyword)
        {
            return Line(keyword) != null;
        }

        /// <summary>Value number index of the first line with this keyword, or the default.</summary>
        public double Number(string keyword, int index, double otherwise)
        {
            string[] line = Line(keyword);
            return line != null && line.Length > index ? ParseNumber(line[index]) : otherwise;
        }

        public string Text(string keyword, int index, string otherwise)
        {
            string[] line = Line(keyword);
            return line != null && line.Length > index ? line[index] : otherwise;
        }

        public static double ParseNumber(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
