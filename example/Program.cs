using System;
using System.Threading.Tasks;

namespace Base
{
    /// <summary>
    /// Prints the rows of a CSV file, then the status code and body of a GET of a URL.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(String[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE.csv URL");
                return 2;
            }

            var w = new CSVWriter(Console.Out);
            foreach (var row in CSVParser.Parse(args[0]))
                w.WriteLine(row);

            using (var result = await EasyHttp.GetAsync(new EasyHttp.Params { Url = args[1] }))
            {
                Console.WriteLine(result.StatusCode);
                Console.WriteLine(await result.GetStringAsync());
            }
            return 0;
        }
    }
}
