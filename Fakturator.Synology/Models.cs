/*
 * Data classes that SynoCall and Authenticate fill from Synology JSON replies. They are read with
 * System.Text.Json web options, which match names case-insensitively, so File_Id reads a "file_id"
 * field. Most replies pair a Success flag with a Data object, and EncryptionResponse and
 * ListTFResponse start Data as an empty object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fakturator.Synology;

/// <summary>
/// CipherKey becomes the form field name of the encrypted login payload, CipherToken a key inside
/// its plaintext, Public_Key the hex RSA modulus, and Server_Time the timestamp sent back.
/// </summary>
public class EncryptionData {
    public string CipherKey { get; set; }
    public string CipherToken { get; set; }
    public string Public_Key { get; set; }
    public int Server_Time { get; set; }
}

public class EncryptionResponse
{
    public bool Success { get; set; }

    public EncryptionData Data { get; set;} = new();
}

public class LoginResponse
{
    public string? SynoToken { get; set; }
    public string? Result { get; set; }
    public bool Success { get; set; }
}

public class TeamFolder
{
    public string File_Id { get; set; }
    public string Name { get; set; }
}
public class ListTFInner {
    public List<TeamFolder> Items { get; set; } = new();
}
public class ListTFResponse
{
    public bool Success { get; set; }

    public ListTFInner Data { get; set; } = new();
}

public class SynoFile
{
    public string File_Id { get; set; }
    public string Name { get; set; }
    public string Parent_Id { get; set; }
    public string Type { get; set; }
    public long Size { get; set; }
    public int Created_Time { get; set; }
    public int Modified_Time { get; set; }
}

public class SearchResultInner {
    public List<SynoFile> Items { get; set; } = [];
}

public class SearchResultResponse
{
    public bool Success { get; set; }
    public SearchResultInner? Data { get; set; }
}

public class MoveFileResponse
{
    public bool Success { get; set; }
}
