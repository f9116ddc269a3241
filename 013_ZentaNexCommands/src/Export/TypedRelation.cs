namespace ZentaNex.Commands.Export;
