/*
 * Tests the Smart facade with dbms "ODBC": reads as DataSet, ArrayList and IDataReader, row counts
 * returned from Execute, and parameterised updates with byte[] and DtoUpdate values. One more test
 * checks that "MSQL" selects SQL Server.
 */
using System.Data;
using System.Data.SqlClient;
using BribeMex.Dados;
using BribeMex.Models;
using Xunit;

namespace Tests;

// Smart com dbms "ODBC" no DSN qrcode do PostgreSQL (001_QRCode/db/setup.sh); cada teste tem a sua tabela.
public class SmartTests
{
    private static Smart NovaTabela(string tabela)
    {
        // Drops and recreates the table, so each run starts empty; foto is bytea for the image
        // test.
        var smart = new Smart("qrcode", "qrcode", "qrcode", "qrcode", "ODBC", "qrcode");
        smart.Execute("drop table if exists " + tabela);
        smart.Execute("create table " + tabela + " (id integer primary key, nome varchar(50), foto bytea)");
        return smart;
    }

    [Fact]
    public void Consulta_LidaComoDataSetArrayListEIDataReader()
    {
        var smart = NovaTabela("smart_consulta");
        smart.Execute("insert into smart_consulta (id, nome) values (1, 'ana'), (2, 'bia')");
        const string query = "select id, nome from smart_consulta order by id";

        var tabela = smart.getDataSet(query).Tables[0];
        Assert.Equal(2, tabela.Rows.Count);
        Assert.Equal("bia", tabela.Rows[1]["nome"]);

        var linhas = smart.getArrayList(query);
        // Rows come back as object[] in column order, with the integer column read as an int.
        Assert.Equal(new object[] { 1, "ana" }, linhas[0]);
        Assert.Equal(new object[] { 2, "bia" }, linhas[1]);

        IDataReader reader = smart.getIDataReader(query);
        Assert.True(reader.Read());
        Assert.Equal("ana", reader.GetString(1));
        // getIDataReader leaves the reader open; Disconnect closes the connection, and the test
        // asserts that the reader is closed with it.
        smart.Disconnect();
        Assert.True(reader.IsClosed);
    }

    [Fact]
    public void Dbms_Msql_ConectaPeloSqlServer()
    {
        // nenhum SQL Server na porta 1: só importa qual provedor dá o erro
        var smart = new Smart("127.0.0.1,1;Connect Timeout=1", "qrcode", "qrcode", "qrcode", "MSQL", "");

        // A SqlException rather than an ODBC error shows that "MSQL" chose the SqlClient provider.
        // The server name carries a Connect Timeout keyword into the concatenated connection
        // string, so the failure comes fast.
        Assert.Throws<SqlException>(() => smart.getDataSet("select 1"));
    }

    [Fact]
    public void Execute_InsertUpdateDelete_RetornaLinhasAfetadas()
    {
        var smart = NovaTabela("smart_execute");
        Assert.Equal(3, smart.Execute("insert into smart_execute (id, nome) values (1, 'a'), (2, 'b'), (3, 'c')"));
        // Rows 2 and 3 satisfy id > 1, giving 2. Only row 1 still has 'a', so the delete gives 1
        // and leaves the two 'x' rows.
        Assert.Equal(2, smart.Execute("update smart_execute set nome = 'x' where id > 1"));
        Assert.Equal(1, smart.Execute("delete from smart_execute where nome = 'a'"));
        Assert.Equal(2, smart.getArrayList("select id from smart_execute where nome = 'x'").Count);
    }

    [Fact]
    public void ExecuteUpdImage_GravaBytesQueVoltamIguais()
    {
        var smart = NovaTabela("smart_imagem");
        smart.Execute("insert into smart_imagem (id) values (1)");
        // Contains 0 and 255, so a byte lost to text conversion would show up in the comparison.
        var foto = new byte[] { 0, 1, 2, 255, 0, 128 };

        // The key "foto" is only a name; the single ? is bound by position.
        var linhas = smart.ExecuteUpdImage("update smart_imagem set foto = ? where id = 1", new Dictionary<string, byte[]> { ["foto"] = foto });

        Assert.Equal(1, linhas);
        Assert.Equal(foto, smart.getDataSet("select foto from smart_imagem").Tables[0].Rows[0]["foto"]);
    }

    [Fact]
    public void ExecuteUpdate_RodaODtoUpdateComSeusParametros()
    {
        var smart = NovaTabela("smart_update");
        smart.Execute("insert into smart_update (id, nome) values (1, 'a'), (2, 'b')");
        var update = new DtoUpdate { Query = "update smart_update set nome = ? where id = ?" };
        update.Parametros["nome"] = "novo";
        // Added in the same order as the ? markers, nome then id, because ODBC binds by position.
        update.Parametros["id"] = 2;

        Assert.Equal(1, smart.ExecuteUpdate(update));
        Assert.Equal("novo", smart.getDataSet("select nome from smart_update where id = 2").Tables[0].Rows[0]["nome"]);
    }
}
