/*
 * Reads a delimited text file line by line and passes each raw line through every configured
 * parser, lazily yielding each result as a time-stamped field list. Parsed for a result fires only
 * when the consumer asks for the next element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using SymeBex.Interfaces;

namespace SoldeNia.Core.Desktop.Models;

public class DataFileReader
{
    private readonly IEnumerable<IParser> parsers;

    public DataFileReader(params IParser[] parsers) : this(parsers as IEnumerable<IParser>)
    {
    }

    public DataFileReader(IEnumerable<IParser> parsers)
    {
        this.parsers = parsers;
    }

    public event EventHandler<object> Parsed;

    public event EventHandler<IEnumerable<FileInfo>> FilesChanged;

    public IEnumerable<(DateTime time, IList<string> fields)> Read(FileInfo file)
    {
        // Because Read is an iterator, this check runs at the first enumeration and not when Read
        // is called.
        if (file?.Exists != true) throw new ArgumentException($"Cannot read data from: {file}");

        using (var parser = new TextFieldParser(file.FullName)
               {
                   TextFieldType = FieldType.Delimited
               })
        {
            while (!parser.EndOfData)
            {
                var data = parser.ReadLine();

                foreach (var p in parsers)
                {
                    object parsed = p.Parse(data);

                    // Each parser must return a (DateTime, IList<string>) tuple boxed as object;
                    // anything else throws InvalidCastException here.
                    yield return ((DateTime time, IList<string> fields))parsed;

                    Parsed?.Invoke(this, parsed);
                }
            }
        }
    }
}
