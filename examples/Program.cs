// The COM client's part, as the sales system plays it: create "Operacao" and print the QR code text
// of a document. Arguments: connection string, document type, document number.
var operacao = new DalbeVel.Operacao();
// The connection string comes first on the command line but goes last in the call.
System.Console.WriteLine(operacao.CodigoBidimensional(args[1], int.Parse(args[2]), args[0]));
