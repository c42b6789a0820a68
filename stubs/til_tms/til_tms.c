/*
 * Stand-in for the WELTETIX til_tms native library (til_tms.dll), the reader of TIL recordings that
 * src/Zendatia/Til/Til.cs calls through NativeMethods. It exports the same functions over a tree of
 * properties: children by tag, vectors with items, typed values and iterators.
 *
 * The real TMS file layout is not available, so setting the file name (root, tag 3, tag 3) reads a
 * plain text description of the tree instead, one property a line:
 *
 *     <path> <type> [<value>]
 *
 * path   tags of collections and indices of vectors from the root, joined by '/', e.g. 4/3/0/2/1/3;
 *        steps that have no line of their own are made collections
 * type   a PropertyType name of Til.cs in lower case: bool int8 int16 int32 int64 uint8 uint16
 *        uint32 uint64 float32 float64 float80 time64 ansistring widestring collection vector
 *        iterator
 * value  integers in C notation (10, -3, 0x1F), floats and time64 (days since 1899-12-30) as C
 *        doubles, strings the rest of the line in UTF-8; an iterator's value is "raw" (the stored
 *        items of its parent raw node) or "value" (Float64 items Factor * raw + Offset of the raw
 *        node at its parent's tag 1)
 *
 * Empty lines and lines starting with '#' are skipped. A raw node has type (tag 1), factor (2),
 * offset (3) and file (4: name 1, offset 2, data size 3, gap 4); iterators read sample i at
 * offset + i * (item size + gap) of that file, which stays binary. A missing or unreadable
 * description, or a line that can't be read, makes the set fail.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/types.h>

#define EXPORT __attribute__((visibility("default")))

enum {
	T_VOID = 0, T_BOOL = 1, T_INT8 = 2, T_INT16 = 3, T_INT32 = 4, T_INT64 = 5, T_UINT8 = 8,
	T_UINT16 = 9, T_UINT32 = 10, T_UINT64 = 11, T_FLOAT32 = 32, T_FLOAT64 = 33, T_FLOAT80 = 34,
	T_TIME64 = 40, T_ANSISTRING = 65, T_WIDESTRING = 66, T_COLLECTION = 128, T_VECTOR = 129,
	T_ITERATOR = 130
};

static const struct { const char *name; int type; } typeNames[] = {
	{ "bool", T_BOOL }, { "int8", T_INT8 }, { "int16", T_INT16 }, { "int32", T_INT32 },
	{ "int64", T_INT64 }, { "uint8", T_UINT8 }, { "uint16", T_UINT16 }, { "uint32", T_UINT32 },
	{ "uint64", T_UINT64 }, { "float32", T_FLOAT32 }, { "float64", T_FLOAT64 },
	{ "float80", T_FLOAT80 }, { "time64", T_TIME64 }, { "ansistring", T_ANSISTRING },
	{ "widestring", T_WIDESTRING }, { "collection", T_COLLECTION }, { "vector", T_VECTOR },
	{ "iterator", T_ITERATOR }
};

/* Raw data types of Til.cs's DataType that have a stored item. */
enum {
	D_SAMPLENUMBER = 1, D_UINT8 = 2, D_INT8 = 3, D_UINT16 = 4, D_INT16 = 5, D_UINT32 = 6,
	D_INT32 = 7, D_UINT64 = 8, D_INT64 = 9, D_FLOAT32 = 32, D_FLOAT64 = 33
};

#define GUID_TIL "{35F0EC67-B7ED-4627-9EF6-563016B176B5}"
#define VERSION 0x01030400u

typedef struct Node {
	int key;
	int type;
	uint64_t u;             /* integer and bool values (signed ones as their bits) */
	double d;               /* float and time64 values */
	uint16_t *s;            /* string values, UTF-16 */
	size_t slen;
	int scaled;             /* iterator: 0 = raw, 1 = value */
	uint64_t pos;           /* iterator: next item */
	int isFileName;         /* root/3/3: setting it loads the description */
	struct Node *parent;
	struct Node **kids;
	size_t nkids;
} Node;

static int isInteger(int t) { return t >= T_BOOL && t <= T_UINT64; }
static int isSigned(int t) { return t >= T_INT8 && t <= T_INT64; }
static int isFloat(int t) { return t >= T_FLOAT32 && t <= T_FLOAT80; }
static int isString(int t) { return t == T_ANSISTRING || t == T_WIDESTRING; }

static Node *child(Node *n, int key)
{
	size_t i;
	if (n == NULL) return NULL;
	for (i = 0; i < n->nkids; i++)
		if (n->kids[i]->key == key) return n->kids[i];
	return NULL;
}

static Node *addChild(Node *n, int key)
{
	Node *c = calloc(1, sizeof(Node));
	Node **kids = realloc(n->kids, (n->nkids + 1) * sizeof(Node *));
	if (c == NULL || kids == NULL) { free(c); if (kids) n->kids = kids; return NULL; }
	c->key = key;
	c->type = T_COLLECTION;
	c->parent = n;
	n->kids = kids;
	n->kids[n->nkids++] = c;
	return c;
}

static void freeNode(Node *n)
{
	size_t i;
	for (i = 0; i < n->nkids; i++) freeNode(n->kids[i]);
	free(n->kids);
	free(n->s);
	free(n);
}

/* UTF-8 to UTF-16; returns the length in code units or -1. */
static long utf8To16(const char *in, size_t len, uint16_t **out)
{
	const unsigned char *p = (const unsigned char *)in, *e = p + len;
	uint16_t *o = malloc((len + 1) * sizeof(uint16_t));
	long n = 0;
	if (o == NULL) return -1;
	while (p < e) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		while (more-- > 0 && p < e) c = (c << 6) | (*p++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			o[n++] = (uint16_t)(0xD800 + (c >> 10));
			o[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
		} else o[n++] = (uint16_t)c;
	}
	o[n] = 0;
	*out = o;
	return n;
}

/* Null-terminated UTF-16 to a new UTF-8 string. */
static char *utf16To8(const uint16_t *in)
{
	size_t len = 0, n = 0;
	char *o;
	while (in[len]) len++;
	o = malloc(len * 3 + 1);
	if (o == NULL) return NULL;
	for (size_t i = 0; i < len; i++) {
		uint32_t c = in[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < len) c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
		if (c < 0x80) o[n++] = (char)c;
		else if (c < 0x800) { o[n++] = (char)(0xC0 | c >> 6); o[n++] = (char)(0x80 | (c & 0x3F)); }
		else if (c < 0x10000) {
			o[n++] = (char)(0xE0 | c >> 12); o[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			o[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			o[n++] = (char)(0xF0 | c >> 18); o[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
			o[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); o[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	o[n] = 0;
	return o;
}

/* One line of the description: "<path> <type> [<value>]". Returns 0 when it can't be read. */
static int parseLine(Node *root, char *line)
{
	char *p = line, *type, *value, *end;
	Node *n = root;
	size_t i;
	int t = -1;

	for (;;) {
		long key = strtol(p, &end, 10);
		Node *c;
		if (end == p || key < 0) return 0;
		c = child(n, (int)key);
		if (c == NULL && (c = addChild(n, (int)key)) == NULL) return 0;
		n = c;
		p = end;
		if (*p != '/') break;
		p++;
	}
	if (*p != ' ') return 0;
	type = ++p;
	value = strchr(type, ' ');
	if (value != NULL) *value++ = 0;
	else value = type + strlen(type);
	for (i = 0; i < sizeof(typeNames) / sizeof(typeNames[0]); i++)
		if (strcmp(type, typeNames[i].name) == 0) t = typeNames[i].type;
	if (t < 0) return 0;
	n->type = t;
	if (isInteger(t)) {
		n->u = isSigned(t) ? (uint64_t)strtoll(value, &end, 0) : strtoull(value, &end, 0);
		return end != value && *end == 0;
	}
	if (isFloat(t) || t == T_TIME64) {
		n->d = strtod(value, &end);
		return end != value && *end == 0;
	}
	if (isString(t)) {
		free(n->s);
		n->s = NULL;
		long len = utf8To16(value, strlen(value), &n->s);
		if (len < 0) return 0;
		n->slen = (size_t)len;
		return 1;
	}
	if (t == T_ITERATOR) {
		n->scaled = strcmp(value, "value") == 0;
		return n->scaled || strcmp(value, "raw") == 0;
	}
	return 1;
}

static int loadDescription(Node *root, const char *fileName)
{
	FILE *f = fopen(fileName, "r");
	char *line = NULL;
	size_t cap = 0;
	ssize_t len;
	int ok = 1;

	if (f == NULL) return 0;
	while (ok && (len = getline(&line, &cap, f)) >= 0) {
		while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) line[--len] = 0;
		if (len == 0 || line[0] == '#') continue;
		ok = parseLine(root, line);
	}
	if (ferror(f)) ok = 0;
	free(line);
	fclose(f);
	return ok;
}

static uint32_t rawItemSize(uint64_t dataType)
{
	switch (dataType) {
	case D_UINT8: case D_INT8: return 1;
	case D_UINT16: case D_INT16: return 2;
	case D_UINT32: case D_INT32: case D_FLOAT32: return 4;
	case D_UINT64: case D_INT64: case D_FLOAT64: return 8;
	}
	return 0;
}

static double rawToDouble(uint64_t dataType, const unsigned char *b)
{
	union { uint8_t u8; int8_t i8; uint16_t u16; int16_t i16; uint32_t u32; int32_t i32;
		uint64_t u64; int64_t i64; float f; double d; } v;
	memcpy(&v, b, rawItemSize(dataType));
	switch (dataType) {
	case D_UINT8: return v.u8;
	case D_INT8: return v.i8;
	case D_UINT16: return v.u16;
	case D_INT16: return v.i16;
	case D_UINT32: return v.u32;
	case D_INT32: return v.i32;
	case D_UINT64: return (double)v.u64;
	case D_INT64: return (double)v.i64;
	case D_FLOAT32: return v.f;
	}
	return v.d;
}

static Node *iteratorRaw(Node *it)
{
	return it->scaled ? child(it->parent, 1) : it->parent;
}

static uint64_t valueU(Node *n, uint64_t def) { return n != NULL && isInteger(n->type) ? n->u : def; }
static double valueD(Node *n, double def) { return n != NULL && isFloat(n->type) ? n->d : def; }

/* ---- exports ---- */

EXPORT void *TilCreateObject(const uint16_t *guid)
{
	char *g;
	int match;
	Node *root, *n;

	if (guid == NULL || (g = utf16To8(guid)) == NULL) return NULL;
	match = strcasecmp(g, GUID_TIL) == 0;
	free(g);
	if (!match || (root = calloc(1, sizeof(Node))) == NULL) return NULL;
	root->type = T_COLLECTION;
	n = addChild(addChild(root, 2), 2);
	n->type = T_UINT32;
	n->u = VERSION;
	n = addChild(addChild(root, 3), 3);
	n->type = T_WIDESTRING;
	n->s = calloc(1, sizeof(uint16_t));
	n->isFileName = 1;
	return root;
}

EXPORT void TilDestroyObject(void *obj)
{
	if (obj != NULL) freeNode(obj);
}

EXPORT void *TilGetRootProperty(void *obj)
{
	return obj;
}

EXPORT void *TilGetProperty(void *property, int tag)
{
	return child(property, tag);
}

EXPORT int TilGetType(void *property)
{
	return property == NULL ? T_VOID : ((Node *)property)->type;
}

EXPORT int TilGetUInt64(void *property, uint64_t *value)
{
	Node *n = property;
	if (n == NULL || !isInteger(n->type)) return 0;
	*value = n->u;
	return 1;
}

EXPORT int TilGetInt64(void *property, int64_t *value)
{
	Node *n = property;
	if (n == NULL || !isInteger(n->type)) return 0;
	*value = (int64_t)n->u;
	return 1;
}

EXPORT int TilGetFloat64(void *property, double *value)
{
	Node *n = property;
	if (n == NULL) return 0;
	if (isFloat(n->type)) *value = n->d;
	else if (isSigned(n->type)) *value = (double)(int64_t)n->u;
	else if (isInteger(n->type)) *value = (double)n->u;
	else return 0;
	return 1;
}

EXPORT int TilGetTime64(void *property, double *value)
{
	Node *n = property;
	if (n == NULL || n->type != T_TIME64) return 0;
	*value = n->d;
	return 1;
}

EXPORT intptr_t TilGetVectorSize(void *property)
{
	Node *n = property;
	return n != NULL && n->type == T_VECTOR ? (intptr_t)n->nkids : 0;
}

EXPORT void *TilGetVectorItem(void *property, intptr_t index)
{
	Node *n = property;
	return n != NULL && n->type == T_VECTOR ? child(n, (int)index) : NULL;
}

/* Called with no buffer to get the length (with the terminator) in *valueLength, then with a
 * buffer of maxLength code units to fill. */
EXPORT int TilGetString(void *property, uint16_t *value, intptr_t maxLength, intptr_t *valueLength)
{
	Node *n = property;
	size_t len;

	if (n == NULL || !isString(n->type)) return 0;
	if (value == NULL) {
		if (valueLength != NULL) *valueLength = (intptr_t)n->slen + 1;
		return 1;
	}
	if (maxLength <= 0) return 0;
	len = n->slen < (size_t)maxLength - 1 ? n->slen : (size_t)maxLength - 1;
	memcpy(value, n->s, len * sizeof(uint16_t));
	value[len] = 0;
	return 1;
}

/* Only the file-name property can be set; setting it loads the description into the tree. */
EXPORT int TilSetString(void *property, const uint16_t *value)
{
	Node *n = property, *root;
	char *fileName;
	size_t len = 0;
	int ok;

	if (n == NULL || !n->isFileName || value == NULL) return 0;
	if ((fileName = utf16To8(value)) == NULL) return 0;
	for (root = n; root->parent != NULL; root = root->parent) ;
	ok = loadDescription(root, fileName);
	free(fileName);
	if (!ok) return 0;
	while (value[len]) len++;
	free(n->s);
	n->s = malloc((len + 1) * sizeof(uint16_t));
	if (n->s == NULL) { n->slen = 0; return 0; }
	memcpy(n->s, value, (len + 1) * sizeof(uint16_t));
	n->slen = len;
	return 1;
}

EXPORT int TilRewindIterator(void *iterator)
{
	Node *n = iterator;
	if (n == NULL || n->type != T_ITERATOR) return 0;
	n->pos = 0;
	return 1;
}

EXPORT intptr_t TilGetIteratorItemSize(void *iterator)
{
	Node *n = iterator;
	if (n == NULL || n->type != T_ITERATOR) return 0;
	if (n->scaled) return sizeof(double);
	return rawItemSize(valueU(child(iteratorRaw(n), 1), 0));
}

/* Reads the next count items; returns 0 when the file holds fewer. */
EXPORT int TilGetNextIteratorItems(void *iterator, void *values, intptr_t count)
{
	Node *n = iterator, *raw, *file;
	uint64_t dataType, offset, stride;
	uint32_t size;
	double factor, rawOffset;
	unsigned char item[8];
	char *fileName;
	FILE *f;
	intptr_t i;

	if (n == NULL || n->type != T_ITERATOR || values == NULL || count < 0) return 0;
	raw = iteratorRaw(n);
	dataType = valueU(child(raw, 1), 0);
	factor = valueD(child(raw, 2), 1.0);
	rawOffset = valueD(child(raw, 3), 0);
	if (n->scaled && dataType == D_SAMPLENUMBER) {
		for (i = 0; i < count; i++, n->pos++)
			((double *)values)[i] = factor * (double)n->pos + rawOffset;
		return 1;
	}
	size = rawItemSize(dataType);
	file = child(raw, 4);
	if (size == 0 || child(file, 1) == NULL || child(file, 1)->s == NULL) return 0;
	offset = valueU(child(file, 2), 0);
	stride = size + valueU(child(file, 4), 0);
	if ((fileName = utf16To8(child(file, 1)->s)) == NULL) return 0;
	f = fopen(fileName, "rb");
	free(fileName);
	if (f == NULL) return 0;
	for (i = 0; i < count; i++, n->pos++) {
		if (fseeko(f, (off_t)(offset + n->pos * stride), SEEK_SET) != 0 || fread(item, size, 1, f) != 1) break;
		if (n->scaled) ((double *)values)[i] = factor * rawToDouble(dataType, item) + rawOffset;
		else memcpy((unsigned char *)values + i * size, item, size);
	}
	fclose(f);
	return i == count;
}
