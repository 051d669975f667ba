namespace DalroTo.Common { }
