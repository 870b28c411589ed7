// Stand-in for BrimerelFisher.Licensing.Interop.dll, the native activation library. It keeps the
// trusted storage as one text file, loads trial ASRs, answers feature checkouts, builds and stores
// composite requests, posts them to the licence server over plain HTTP and processes the answers.
// It holds no publisher key, so it can verify no grant: no response creates, repairs or removes a
// licence. Only the functions the C# library reaches are here.
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

#include <cerrno>
#include <climits>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <fstream>
#include <map>
#include <memory>
#include <random>
#include <sstream>
#include <string>
#include <vector>

using std::string;
using std::vector;

#define EXPORT extern "C" __attribute__((visibility("default")))

namespace {

// ---- Numbers shared with the C# declarations ----
enum ActivationErrorMajor : unsigned {
	NoError = 0, BadParameter = 50001, CantFind = 50011, InvalidIndex = 50014, SendReceiveFailed = 50018,
	AsrAlreadyActivated = 50021, LoadFailed = 50030, TimedOut = 50032, ConnectionFailed = 50041,
	LocalRepair = 50044
};
enum TransactionError : unsigned {
	Success = 0, InvalidTransactionHandle = 51202, InvalidRequestHandle = 51203,
	MandatoryElementMissingInResponse = 51302, InvalidFirstResponseSignature = 51306,
	NoStoredRequestForResponse = 51307, RequestGeneratedFromDifferentMachine = 51308,
	InvalidOrMissingResponseAction = 51310, ResponseNotXml = 51313, TrustedStorageLoadFailed = 51401,
	TrustedStorageSaveFailed = 51402, RequestNotFound = 51410, InvalidParameter = 51500, InvalidPointerParameter = 51504,
	InvalidActionIndex = 51505
};
// CompositeTransactionFunction: 60000 + position in the C# enum.
enum Function : unsigned {
	Base = 60000, CreateRequest = 60001, GetRequest = 60002, DeleteStoredRequest = 60007, RequestGetXML = 60008,
	ProcessResponse = 60009, GetResponse = 60010, RequestGetVendorDictionary = 60015, RequestAddAction = 60016,
	RequestGetActionCount = 60017, RequestGetAction = 60018, RequestActionGetType = 60019,
	RequestActionSetAttribute = 60020, ResponseGetActionCount = 60028, ResponseGetAction = 60029,
	ResponseActionGetType = 60030, ResponseActionGetAttribute = 60031, DictionarySetByKey = 60036,
	SetCommsAttribute = 60039, TransactionSend = 60041
};
enum AsyncStatus : unsigned {
	NotSet = 2, CreatingRequest = 4, RequestCreated = 5, Connected = 7, RequestSent = 8, Waiting = 10, Done = 11
};
enum CommsParameter { ServerUri = 10, ProxyHost = 21, ProxyPort = 22, ProxyUser = 23, ProxyPassword = 24, ServerTimeout = 40 };
enum ReturnValue { FnpSuccess = 0, FnpFailed = 1, JobHandleNull = 2, PointerNull = 3 };
const unsigned TrialFulfillment = 1;
const unsigned TrustRestore = 1, TrustHost = 2, TrustTime = 4;

const char *const RequestActionNames[] = {"", "Activate", "Return", "Repair"};
const char *const RequestAttributeNames[] = {"", "RightsIdType", "RightsIdValue", "FulfillmentId", "Reason",
	"Count", "ExpirationType", "ExpirationValue"};
const char *const ResponseActionNames[] = {"", "Configure", "Create", "Delete", "Modify", "Repair",
	"ActivateDeny", "ReturnDeny", "RepairDeny"};
const int ResponseCreate = 2, ResponseRepair = 5;
const int ReturnAction = 2, FulfillmentIdAttribute = 3;
const int ResponseFulfillmentIdAttribute = 1, ResponseReasonAttribute = 3;

template <size_t N> int indexOf(const char *const (&names)[N], const string &name)
{
	for (size_t i = 1; i < N; i++)
		if (name == names[i])
			return (int)i;
	return 0;
}

struct ActivationError {
	unsigned major, minor, system;
};

// ---- A small XML reader and writer ----
struct XmlNode {
	string name, text;
	vector<std::pair<string, string>> attributes;
	vector<XmlNode> children;

	string attribute(const string &key, bool *found = nullptr) const
	{
		for (auto &a : attributes)
			if (a.first == key) {
				if (found)
					*found = true;
				return a.second;
			}
		if (found)
			*found = false;
		return "";
	}
	const XmlNode *child(const string &childName) const
	{
		for (auto &c : children)
			if (c.name == childName)
				return &c;
		return nullptr;
	}
	string childText(const string &childName) const
	{
		const XmlNode *c = child(childName);
		return c ? c->text : "";
	}
};

string xmlEscape(const string &s)
{
	string out;
	for (char c : s) {
		switch (c) {
		case '<': out += "&lt;"; break;
		case '>': out += "&gt;"; break;
		case '&': out += "&amp;"; break;
		case '"': out += "&quot;"; break;
		case '\'': out += "&apos;"; break;
		default: out += c;
		}
	}
	return out;
}

class XmlReader {
public:
	explicit XmlReader(const string &text) : s(text) {}

	bool read(XmlNode &root)
	{
		skipMisc();
		if (!element(root))
			return false;
		skipMisc();
		return p == s.size();
	}

private:
	const string &s;
	size_t p = 0;

	bool startsWith(const char *t) const { return s.compare(p, strlen(t), t) == 0; }
	void skipSpace() { while (p < s.size() && isspace((unsigned char)s[p])) p++; }
	bool skipPast(const char *t)
	{
		size_t e = s.find(t, p);
		if (e == string::npos)
			return false;
		p = e + strlen(t);
		return true;
	}
	void skipMisc()
	{
		for (;;) {
			skipSpace();
			if ((startsWith("<?") && skipPast("?>")) || (startsWith("<!--") && skipPast("-->")))
				continue;
			return;
		}
	}
	bool name(string &out)
	{
		size_t b = p;
		while (p < s.size() && (isalnum((unsigned char)s[p]) || strchr("_-.:", s[p])))
			p++;
		out = s.substr(b, p - b);
		return !out.empty();
	}
	bool decode(const string &raw, string &out)
	{
		out.clear();
		for (size_t i = 0; i < raw.size(); i++) {
			if (raw[i] != '&') {
				out += raw[i];
				continue;
			}
			size_t e = raw.find(';', i);
			if (e == string::npos)
				return false;
			string entity = raw.substr(i + 1, e - i - 1);
			if (entity == "lt") out += '<';
			else if (entity == "gt") out += '>';
			else if (entity == "amp") out += '&';
			else if (entity == "quot") out += '"';
			else if (entity == "apos") out += '\'';
			else if (entity.size() > 1 && entity[0] == '#') {
				long code = entity[1] == 'x' ? strtol(entity.c_str() + 2, nullptr, 16) : strtol(entity.c_str() + 1, nullptr, 10);
				if (code <= 0 || code > 0x10FFFF)
					return false;
				if (code < 0x80) out += (char)code;
				else if (code < 0x800) { out += (char)(0xC0 | (code >> 6)); out += (char)(0x80 | (code & 0x3F)); }
				else if (code < 0x10000) { out += (char)(0xE0 | (code >> 12)); out += (char)(0x80 | ((code >> 6) & 0x3F)); out += (char)(0x80 | (code & 0x3F)); }
				else { out += (char)(0xF0 | (code >> 18)); out += (char)(0x80 | ((code >> 12) & 0x3F)); out += (char)(0x80 | ((code >> 6) & 0x3F)); out += (char)(0x80 | (code & 0x3F)); }
			} else
				return false;
			i = e;
		}
		return true;
	}
	bool element(XmlNode &node)
	{
		if (p >= s.size() || s[p] != '<')
			return false;
		p++;
		if (!name(node.name))
			return false;
		for (;;) {
			skipSpace();
			if (startsWith("/>")) {
				p += 2;
				return true;
			}
			if (p < s.size() && s[p] == '>') {
				p++;
				break;
			}
			string key, value;
			if (!name(key))
				return false;
			skipSpace();
			if (p >= s.size() || s[p] != '=')
				return false;
			p++;
			skipSpace();
			if (p >= s.size() || (s[p] != '"' && s[p] != '\''))
				return false;
			char quote = s[p++];
			size_t e = s.find(quote, p);
			if (e == string::npos || !decode(s.substr(p, e - p), value))
				return false;
			p = e + 1;
			node.attributes.emplace_back(key, value);
		}
		for (;;) {
			if (p >= s.size())
				return false;
			if (startsWith("</")) {
				p += 2;
				string closing;
				if (!name(closing) || closing != node.name)
					return false;
				skipSpace();
				if (p >= s.size() || s[p] != '>')
					return false;
				p++;
				return true;
			}
			if (startsWith("<!--")) {
				if (!skipPast("-->"))
					return false;
			} else if (startsWith("<![CDATA[")) {
				size_t b = p + 9, e = s.find("]]>", b);
				if (e == string::npos)
					return false;
				node.text += s.substr(b, e - b);
				p = e + 3;
			} else if (s[p] == '<') {
				node.children.emplace_back();
				if (!element(node.children.back()))
					return false;
			} else {
				size_t e = s.find('<', p);
				if (e == string::npos)
					return false;
				string text;
				if (!decode(s.substr(p, e - p), text))
					return false;
				node.text += text;
				p = e;
			}
		}
	}
};

// ---- Host, time and ids ----
const char *const RecordTimeFormat = "%Y-%m-%d %H:%M:%S";  // a local date-time that DateTime.Parse reads

string hostName()
{
	char buffer[256] = {0};
	gethostname(buffer, sizeof buffer - 1);
	return buffer;
}

string formatTime(time_t t)
{
	char buffer[32];
	struct tm local;
	localtime_r(&t, &local);
	strftime(buffer, sizeof buffer, RecordTimeFormat, &local);
	return buffer;
}

bool parseTime(const string &text, const char *format, time_t &out)
{
	struct tm local = {};
	const char *end = strptime(text.c_str(), format, &local);
	if (!end || *end)
		return false;
	local.tm_isdst = -1;
	out = mktime(&local);
	return true;
}

string newId(const char *prefix)
{
	static std::mt19937_64 generator{std::random_device{}()};
	char buffer[64];
	snprintf(buffer, sizeof buffer, "%s%llx", prefix, (unsigned long long)(generator() & 0xFFFFFFFFFFFFULL));
	return buffer;
}

// ---- Trusted storage ----
struct Record {
	string fulfillmentId;
	unsigned type = 0;
	string productId, entitlementId, suiteId;
	string expiry = "permanent";
	bool disabled = false;
	string host;
	vector<string> featureLines;

	bool expired(time_t now) const
	{
		time_t at;
		return expiry != "permanent" && parseTime(expiry, RecordTimeFormat, at) && at <= now;
	}
};

struct StoredRequest {
	string id, xml;
};

struct Storage {
	vector<Record> records;
	vector<string> anchors;
	long long latest = 0;
	vector<StoredRequest> requests;
	bool readable = true;

	Record *find(const string &fulfillmentId)
	{
		for (auto &r : records)
			if (r.fulfillmentId == fulfillmentId)
				return &r;
		return nullptr;
	}
	bool timeTrusted() const { return (long long)time(nullptr) >= latest; }
	bool valid(const Record &r) const { return !r.expired(time(nullptr)) && r.host == hostName() && timeTrusted(); }
	unsigned trustFlags(const Record &r) const
	{
		return TrustRestore | (r.host == hostName() ? TrustHost : 0) | (timeTrusted() ? TrustTime : 0);
	}
};

string storageFolder;
const char *const StorageFileName = "BrimerelTrustedStorage.txt";

string storagePath()
{
	string folder = storageFolder;
	if (folder.empty()) {
		char buffer[PATH_MAX];
		folder = getcwd(buffer, sizeof buffer) ? buffer : ".";
	}
	return folder + "/" + StorageFileName;
}

string escapeField(const string &s)
{
	string out;
	for (char c : s) {
		if (c == '\\') out += "\\\\";
		else if (c == '\t') out += "\\t";
		else if (c == '\n') out += "\\n";
		else if (c == '\r') out += "\\r";
		else out += c;
	}
	return out;
}

string unescapeField(const string &s)
{
	string out;
	for (size_t i = 0; i < s.size(); i++) {
		if (s[i] != '\\' || i + 1 == s.size()) {
			out += s[i];
			continue;
		}
		char c = s[++i];
		out += c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
	}
	return out;
}

bool parseNumber(const string &text, long long &out)
{
	char *end = nullptr;
	errno = 0;
	out = strtoll(text.c_str(), &end, 10);
	return !text.empty() && *end == '\0' && errno == 0;
}

// Reads one storage line into the storage; false when the line is damaged.
bool readLine(Storage &storage, const string &line)
{
	vector<string> fields;
	std::stringstream stream(line);
	string field;
	while (std::getline(stream, field, '\t'))
		fields.push_back(unescapeField(field));
	if (fields.empty())
		return false;
	long long number;
	if (fields[0] == "time" && fields.size() == 2 && parseNumber(fields[1], number)) {
		storage.latest = std::max(storage.latest, number);
		return true;
	}
	if (fields[0] == "anchor" && fields.size() == 2 && !fields[1].empty()) {
		storage.anchors.push_back(fields[1]);
		return true;
	}
	if (fields[0] == "request" && fields.size() == 3 && !fields[1].empty()) {
		storage.requests.push_back({fields[1], fields[2]});
		return true;
	}
	time_t at;
	if (fields[0] == "record" && fields.size() >= 9 && parseNumber(fields[2], number) && number >= 0
		&& (fields[6] == "permanent" || parseTime(fields[6], RecordTimeFormat, at))
		&& (fields[7] == "0" || fields[7] == "1")) {
		Record r;
		r.fulfillmentId = fields[1];
		r.type = (unsigned)number;
		r.productId = fields[3];
		r.entitlementId = fields[4];
		r.suiteId = fields[5];
		r.expiry = fields[6];
		r.disabled = fields[7] == "1";
		r.host = fields[8];
		r.featureLines.assign(fields.begin() + 9, fields.end());
		storage.records.push_back(r);
		return true;
	}
	return false;
}

Storage loadStorage()
{
	Storage storage;
	std::ifstream in(storagePath());
	string line;
	while (std::getline(in, line)) {
		if (!line.empty() && line.back() == '\r')
			line.pop_back();
		if (!line.empty() && !readLine(storage, line))
			storage.readable = false;
	}
	return storage;
}

bool saveStorage(Storage &storage)
{
	storage.latest = std::max(storage.latest, (long long)time(nullptr));
	string path = storagePath(), temporary = path + ".tmp";
	{
		std::ofstream out(temporary, std::ios::trunc);
		if (!out)
			return false;
		out << "time\t" << storage.latest << "\n";
		for (auto &a : storage.anchors)
			out << "anchor\t" << escapeField(a) << "\n";
		for (auto &r : storage.records) {
			out << "record\t" << escapeField(r.fulfillmentId) << "\t" << r.type << "\t" << escapeField(r.productId) << "\t"
				<< escapeField(r.entitlementId) << "\t" << escapeField(r.suiteId) << "\t" << r.expiry << "\t"
				<< (r.disabled ? "1" : "0") << "\t" << escapeField(r.host);
			for (auto &f : r.featureLines)
				out << "\t" << escapeField(f);
			out << "\n";
		}
		for (auto &q : storage.requests)
			out << "request\t" << escapeField(q.id) << "\t" << escapeField(q.xml) << "\n";
		out.flush();
		if (!out)
			return false;
	}
	return rename(temporary.c_str(), path.c_str()) == 0;
}

// ---- Handles of the common library ----
struct ApiHandle {
	ActivationError error{};
	void fail(unsigned major, unsigned minor = 0, unsigned system = 0) { error = {major, minor, system}; }
};

bool libraryLoaded = false;

// A product licence specification: a copy of one record, with the strings the getters hand out.
struct ProductSpec {
	Record record;
	unsigned trust = 0;
	string features;
};

struct LicenseSpec {
	ApiHandle *api;
	vector<ProductSpec *> current;
	vector<std::unique_ptr<ProductSpec>> owned;  // kept until delete, so handed-out handles stay good

	void populate(bool all)
	{
		Storage storage = loadStorage();
		current.clear();
		for (auto &r : storage.records) {
			if (!all && !storage.valid(r))
				continue;
			auto spec = std::make_unique<ProductSpec>();
			spec->record = r;
			spec->trust = storage.trustFlags(r);
			for (auto &f : r.featureLines)
				spec->features += f + "\n";
			current.push_back(spec.get());
			owned.push_back(std::move(spec));
		}
	}
};

// ---- Features ----
bool featureHandle = false, featureJob = false;
std::map<string, long long> heldFeatures;

int compareVersions(const string &a, const string &b)
{
	std::stringstream sa(a), sb(b);
	string pa, pb;
	for (;;) {
		bool ha = (bool)std::getline(sa, pa, '.'), hb = (bool)std::getline(sb, pb, '.');
		if (!ha && !hb)
			return 0;
		long long va = ha ? atoll(pa.c_str()) : 0, vb = hb ? atoll(pb.c_str()) : 0;
		if (va != vb)
			return va < vb ? -1 : 1;
	}
}

bool featureExpired(const string &expiry, time_t now)
{
	if (expiry == "permanent")
		return false;
	time_t at;
	if (!parseTime(expiry, "%Y-%m-%d", at) && !parseTime(expiry, "%d-%b-%Y", at))
		return true;
	return at + 24 * 3600 <= now;
}

// ---- Transactions ----
ActivationError lastError{};
unsigned lastResult = Success, lastFunction = Base;

int succeed(unsigned function)
{
	lastResult = Success;
	lastFunction = function;
	lastError = {};
	return 1;
}

int failWith(unsigned function, unsigned result, ActivationError error = {})
{
	lastResult = result;
	lastFunction = function;
	lastError = error;
	return 0;
}

struct Dictionary {
	vector<std::pair<string, string>> entries;
	void set(const string &key, const string &value)
	{
		for (auto &e : entries)
			if (e.first == key) {
				e.second = value;
				return;
			}
		entries.emplace_back(key, value);
	}
};

struct RequestAction {
	int type;
	std::map<int, string> attributes;
};

struct Request {
	string id, host, reference, xml;
	Dictionary vendor;
	vector<std::unique_ptr<RequestAction>> actions;

	string toXml() const
	{
		std::ostringstream out;
		out << "<CompositeRequest id=\"" << xmlEscape(id) << "\" host=\"" << xmlEscape(host) << "\">\n";
		out << "  <Reference>" << xmlEscape(reference) << "</Reference>\n  <VendorDictionary>";
		for (auto &e : vendor.entries)
			out << "<Entry><Key>" << xmlEscape(e.first) << "</Key><Value>" << xmlEscape(e.second) << "</Value></Entry>";
		out << "</VendorDictionary>\n";
		for (auto &a : actions) {
			out << "  <Action type=\"" << RequestActionNames[a->type] << "\">";
			for (auto &at : a->attributes)
				out << "<Attribute id=\"" << RequestAttributeNames[at.first] << "\">" << xmlEscape(at.second) << "</Attribute>";
			out << "</Action>\n";
		}
		out << "</CompositeRequest>\n";
		return out.str();
	}

	static std::unique_ptr<Request> fromXml(const string &text)
	{
		XmlNode root;
		if (!XmlReader(text).read(root) || root.name != "CompositeRequest")
			return nullptr;
		auto request = std::make_unique<Request>();
		request->id = root.attribute("id");
		request->host = root.attribute("host");
		request->reference = root.childText("Reference");
		if (const XmlNode *vendor = root.child("VendorDictionary"))
			for (auto &e : vendor->children)
				request->vendor.set(e.childText("Key"), e.childText("Value"));
		for (auto &a : root.children) {
			if (a.name != "Action")
				continue;
			auto action = std::make_unique<RequestAction>();
			action->type = indexOf(RequestActionNames, a.attribute("type"));
			for (auto &at : a.children)
				action->attributes[indexOf(RequestAttributeNames, at.attribute("id"))] = at.text;
			request->actions.push_back(std::move(action));
		}
		return request;
	}

	vector<string> returnedFulfillmentIds() const
	{
		vector<string> ids;
		for (auto &a : actions)
			if (a->type == ReturnAction && a->attributes.count(FulfillmentIdAttribute))
				ids.push_back(a->attributes.at(FulfillmentIdAttribute));
		return ids;
	}
};

struct ResponseAction {
	int type;
	string fulfillmentId, reason;
};

struct Response {
	vector<std::unique_ptr<ResponseAction>> actions;
};

struct Transaction {
	ApiHandle *api;
	std::map<int, string> comms;
	std::unique_ptr<Request> request;
	std::unique_ptr<Response> response;
	string matchedStoredId;
};

// A Return action disables the fulfilment it names until the return completes or is cancelled.
bool disableReturnedFulfillments(Storage &storage, const Request &request)
{
	bool changed = false;
	for (auto &id : request.returnedFulfillmentIds())
		if (Record *r = storage.find(id)) {
			r->disabled = true;
			changed = true;
		}
	return changed;
}

int processResponseXml(Transaction *t, const string &xml, unsigned function)
{
	XmlNode root;
	if (!XmlReader(xml).read(root))
		return failWith(function, ResponseNotXml);
	bool hasRequest = false, hasHost = false;
	string requestId = root.attribute("request", &hasRequest), host = root.attribute("host", &hasHost);
	if (root.name != "CompositeResponse" || !hasRequest || !hasHost || !root.child("Action"))
		return failWith(function, MandatoryElementMissingInResponse);

	std::unique_ptr<Request> stored;
	if (!t->request || t->request->id != requestId) {
		Storage storage = loadStorage();
		for (auto &q : storage.requests)
			if (q.id == requestId)
				stored = Request::fromXml(q.xml);
		if (!stored)
			return failWith(function, NoStoredRequestForResponse);
	}
	if (host != hostName())
		return failWith(function, RequestGeneratedFromDifferentMachine);

	auto response = std::make_unique<Response>();
	for (auto &a : root.children) {
		if (a.name != "Action")
			continue;
		int type = indexOf(ResponseActionNames, a.attribute("type"));
		if (type == 0)
			return failWith(function, InvalidOrMissingResponseAction);
		// A grant must carry the publisher's signature, which this stand-in cannot verify.
		if (type >= ResponseCreate && type <= ResponseRepair)
			return failWith(function, InvalidFirstResponseSignature);
		response->actions.push_back(std::make_unique<ResponseAction>(ResponseAction{type, a.childText("FulfillmentId"), a.childText("Reason")}));
	}
	if (stored) {
		t->request = std::move(stored);
		t->matchedStoredId = requestId;
	}
	t->response = std::move(response);
	return succeed(function);
}

// ---- HTTP for flxActTransactionSend ----
struct Endpoint {
	string host, port, path;
};

bool parseHttpUri(const string &uri, Endpoint &endpoint)
{
	const string scheme = "http://";
	if (uri.compare(0, scheme.size(), scheme) != 0)
		return false;
	string rest = uri.substr(scheme.size());
	size_t slash = rest.find('/');
	string authority = rest.substr(0, slash);
	endpoint.path = slash == string::npos ? "/" : rest.substr(slash);
	size_t colon = authority.rfind(':');
	endpoint.host = colon == string::npos ? authority : authority.substr(0, colon);
	endpoint.port = colon == string::npos ? "80" : authority.substr(colon + 1);
	return !endpoint.host.empty();
}

string base64(const string &in)
{
	static const char *table = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
	string out;
	for (size_t i = 0; i < in.size(); i += 3) {
		unsigned n = (unsigned char)in[i] << 16;
		if (i + 1 < in.size()) n |= (unsigned char)in[i + 1] << 8;
		if (i + 2 < in.size()) n |= (unsigned char)in[i + 2];
		out += table[(n >> 18) & 63];
		out += table[(n >> 12) & 63];
		out += i + 1 < in.size() ? table[(n >> 6) & 63] : '=';
		out += i + 2 < in.size() ? table[n & 63] : '=';
	}
	return out;
}

// Connects within the timeout; on failure fills error with TimedOut or ConnectionFailed.
int connectTo(const string &host, const string &port, int timeoutSeconds, ActivationError &error)
{
	addrinfo hints = {}, *addresses = nullptr;
	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(host.c_str(), port.c_str(), &hints, &addresses) != 0) {
		error = {ConnectionFailed, 0, 0};
		return -1;
	}
	int fd = -1;
	error = {ConnectionFailed, 0, 0};
	for (addrinfo *a = addresses; a && fd < 0; a = a->ai_next) {
		fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
		if (fd < 0)
			continue;
		fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
		int result = connect(fd, a->ai_addr, a->ai_addrlen);
		if (result != 0 && errno == EINPROGRESS) {
			pollfd p = {fd, POLLOUT, 0};
			int ready = poll(&p, 1, timeoutSeconds * 1000);
			int socketError = 0;
			socklen_t length = sizeof socketError;
			if (ready == 0) {
				error = {TimedOut, 0, ETIMEDOUT};
				result = -1;
			} else {
				getsockopt(fd, SOL_SOCKET, SO_ERROR, &socketError, &length);
				result = socketError == 0 ? 0 : -1;
				if (socketError)
					error = {ConnectionFailed, 0, (unsigned)socketError};
			}
		} else if (result != 0)
			error = {ConnectionFailed, 0, (unsigned)errno};
		if (result != 0) {
			close(fd);
			fd = -1;
		}
	}
	freeaddrinfo(addresses);
	if (fd >= 0) {
		fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
		timeval tv = {timeoutSeconds, 0};
		setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
		setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
	}
	return fd;
}

typedef int (*StatusCallback)(void *callerData, unsigned oldStatus, unsigned newStatus);

int send(Transaction *t, StatusCallback callback, void *callerData)
{
	const unsigned function = TransactionSend;
	unsigned status = NotSet;
	// Reports the next status; false when the caller asks to cancel.
	auto report = [&](unsigned next) {
		bool goOn = !callback || callback(callerData, status, next) == 0;
		status = next;
		return goOn;
	};
	const ActivationError cancelled = {SendReceiveFailed, 3, 0};  // minor: AsyncStatus CancelledByCaller

	if (!report(CreatingRequest))
		return failWith(function, Success, cancelled);
	if (!t->request)
		return failWith(function, RequestNotFound);
	string body = t->request->toXml();
	Storage storage = loadStorage();
	if (disableReturnedFulfillments(storage, *t->request) && !saveStorage(storage))
		return failWith(function, TrustedStorageSaveFailed);
	if (!report(RequestCreated))
		return failWith(function, Success, cancelled);

	Endpoint server;
	if (!parseHttpUri(t->comms[ServerUri], server))
		return failWith(function, Success, {ConnectionFailed, 0, 0});
	int timeout = t->comms.count(ServerTimeout) ? atoi(t->comms[ServerTimeout].c_str()) : 60;
	if (timeout <= 0)
		timeout = 60;
	bool proxy = !t->comms[ProxyHost].empty();
	string target = proxy ? t->comms[ServerUri] : server.path;
	string connectHost = proxy ? t->comms[ProxyHost] : server.host;
	string connectPort = proxy ? (t->comms[ProxyPort].empty() ? "80" : t->comms[ProxyPort]) : server.port;

	ActivationError error;
	int fd = connectTo(connectHost, connectPort, timeout, error);
	if (fd < 0)
		return failWith(function, Success, error);
	if (!report(Connected)) {
		close(fd);
		return failWith(function, Success, cancelled);
	}

	std::ostringstream message;
	message << "POST " << target << " HTTP/1.1\r\nHost: " << server.host << ":" << server.port
			<< "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " << body.size() << "\r\nConnection: close\r\n";
	if (proxy && !t->comms[ProxyUser].empty())
		message << "Proxy-Authorization: Basic " << base64(t->comms[ProxyUser] + ":" + t->comms[ProxyPassword]) << "\r\n";
	message << "\r\n" << body;
	string out = message.str();
	for (size_t sent = 0; sent < out.size();) {
		ssize_t n = ::send(fd, out.data() + sent, out.size() - sent, MSG_NOSIGNAL);
		if (n <= 0) {
			close(fd);
			return failWith(function, Success, {n < 0 && errno == EAGAIN ? TimedOut : SendReceiveFailed, 0, (unsigned)errno});
		}
		sent += (size_t)n;
	}
	if (!report(RequestSent) || !report(Waiting)) {
		close(fd);
		return failWith(function, Success, cancelled);
	}

	string reply;
	char buffer[4096];
	for (;;) {
		ssize_t n = recv(fd, buffer, sizeof buffer, 0);
		if (n == 0)
			break;
		if (n < 0) {
			close(fd);
			return failWith(function, Success, {errno == EAGAIN ? TimedOut : SendReceiveFailed, 0, (unsigned)errno});
		}
		reply.append(buffer, (size_t)n);
	}
	close(fd);

	int code = 0;
	size_t headerEnd = reply.find("\r\n\r\n");
	if (headerEnd == string::npos || sscanf(reply.c_str(), "HTTP/%*s %d", &code) != 1 || code != 200)
		return failWith(function, Success, {SendReceiveFailed, (unsigned)code, 0});
	string headers = reply.substr(0, headerEnd), responseBody = reply.substr(headerEnd + 4);
	for (auto &c : headers)
		c = (char)tolower((unsigned char)c);
	size_t lengthAt = headers.find("content-length:");
	if (lengthAt != string::npos) {
		size_t length = strtoul(headers.c_str() + lengthAt + 15, nullptr, 10);
		if (length < responseBody.size())
			responseBody.resize(length);
	}
	if (!report(Done))
		return failWith(function, Success, cancelled);
	return processResponseXml(t, responseBody, function);
}

}  // namespace

// ---- Common library ----
EXPORT int flxActCommonLibraryInit(const char *)
{
	if (libraryLoaded)
		return 7;  // AlreadyLoaded
	libraryLoaded = true;
	return 0;
}

EXPORT unsigned flxActCommonHandleOpen(ApiHandle **handle, int mode, ActivationError *error)
{
	if (!handle || (mode != 0 && mode != 1)) {
		if (error)
			*error = {BadParameter, 0, 0};
		return 0;
	}
	*handle = new ApiHandle();
	if (error)
		*error = {};
	return 1;
}

EXPORT unsigned flxActCommonHandleClose(ApiHandle *handle)
{
	delete handle;
	return 1;
}

EXPORT void flxActCommonLibraryCleanup()
{
	libraryLoaded = false;
}

EXPORT void flxActCommonHandleGetError(ApiHandle *handle, ActivationError *error)
{
	if (error)
		*error = handle ? handle->error : ActivationError{BadParameter, 0, 0};
}

EXPORT unsigned flxActCommonVirtualStatusGet(ApiHandle *, unsigned *isVirtual)
{
	auto readFile = [](const char *path) {
		std::ifstream in(path);
		std::stringstream content;
		content << in.rdbuf();
		return content.str();
	};
	bool found = false;
	std::ifstream cpuinfo("/proc/cpuinfo");
	string line;
	while (!found && std::getline(cpuinfo, line))
		found = line.compare(0, 5, "flags") == 0 && (line + " ").find(" hypervisor ") != string::npos;
	if (!found)
		found = !readFile("/sys/hypervisor/type").empty();
	if (!found) {
		string dmi = readFile("/sys/class/dmi/id/sys_vendor") + readFile("/sys/class/dmi/id/product_name");
		for (const char *name : {"VMware", "VirtualBox", "innotek", "QEMU", "KVM", "Xen", "Bochs", "Parallels", "Virtual Machine", "Google Compute Engine", "Amazon EC2"})
			found = found || dmi.find(name) != string::npos;
	}
	if (isVirtual)
		*isVirtual = found ? 1 : 0;
	return 1;
}

EXPORT unsigned flxActCommonRepairLocalTrustedStorage(ApiHandle *handle)
{
	Storage storage = loadStorage();  // a damaged line is not read, so it is not written back
	if (!saveStorage(storage)) {
		if (handle)
			handle->fail(LocalRepair, 0, (unsigned)errno);
		return 0;
	}
	return 1;
}

// ---- Licence specifications ----
EXPORT unsigned flxActCommonLicSpcCreate(ApiHandle *handle, LicenseSpec **spec)
{
	if (!handle || !spec)
		return 0;
	*spec = new LicenseSpec{handle, {}, {}};
	return 1;
}

EXPORT void flxActCommonLicSpcDelete(LicenseSpec *spec)
{
	delete spec;
}

EXPORT unsigned flxActCommonLicSpcPopulateFromTS(LicenseSpec *spec)
{
	spec->populate(false);
	return 1;
}

EXPORT unsigned flxActCommonLicSpcPopulateAllFromTS(LicenseSpec *spec)
{
	spec->populate(true);
	return 1;
}

EXPORT unsigned flxActCommonLicSpcGetNumberProducts(LicenseSpec *spec)
{
	return (unsigned)spec->current.size();
}

EXPORT ProductSpec *flxActCommonLicSpcGet(LicenseSpec *spec, int index)
{
	if (index < 0 || (size_t)index >= spec->current.size()) {
		spec->api->fail(InvalidIndex);
		return nullptr;
	}
	return spec->current[(size_t)index];
}

EXPORT int flxActCommonLicSpcProductDelete(LicenseSpec *spec, ProductSpec *product)
{
	Storage storage = loadStorage();
	for (size_t i = 0; i < storage.records.size(); i++)
		if (storage.records[i].fulfillmentId == product->record.fulfillmentId) {
			storage.records.erase(storage.records.begin() + (long)i);  // its trial anchor stays
			if (saveStorage(storage))
				return 1;
			spec->api->fail(LocalRepair, 0, (unsigned)errno);
			return 0;
		}
	spec->api->fail(CantFind);
	return 0;
}

EXPORT unsigned flxActCommonLicSpcAddASRFromBuffer(LicenseSpec *spec, const char *asr)
{
	XmlNode root;
	const XmlNode *data = nullptr, *fulfillment = nullptr;
	if (asr && XmlReader(asr).read(root)) {
		data = root.child("DataDictionary");
		fulfillment = root.child("FulfillmentDictionary");
	}
	Record record;
	long long duration = -1;
	for (const XmlNode *dictionary : {data, fulfillment}) {
		if (!dictionary)
			continue;
		for (auto &entry : dictionary->children) {
			string key = entry.childText("Key"), value = entry.childText("Value");
			if (dictionary == data) {
				if (key == "PUBLISHER_DEFINED_DURATION" && !parseNumber(value, duration))
					duration = -1;
			} else if (key == "ProductId") record.productId = value;
			else if (key == "EntitlementId") record.entitlementId = value;
			else if (key == "SuiteId") record.suiteId = value;
			else if (key == "FeatureLine") record.featureLines.push_back(value);
		}
	}
	if (record.productId.empty() || duration < 0) {
		spec->api->fail(LoadFailed);
		return 0;
	}
	Storage storage = loadStorage();
	for (auto &anchor : storage.anchors)
		if (anchor == record.productId) {  // a trial is never loaded twice, even after it is gone
			spec->api->fail(AsrAlreadyActivated);
			return 0;
		}
	record.fulfillmentId = newId("FID-");
	record.type = TrialFulfillment;
	record.expiry = formatTime(time(nullptr) + (time_t)duration);
	record.host = hostName();
	storage.records.push_back(record);
	storage.anchors.push_back(record.productId);
	if (!saveStorage(storage)) {
		spec->api->fail(LoadFailed, 0, (unsigned)errno);
		return 0;
	}
	return 1;
}

EXPORT const char *flxActCommonProdLicSpcFeatureLineGet(ProductSpec *p) { return p->features.c_str(); }
EXPORT const char *flxActCommonProdLicSpcFulfillmentIdGet(ProductSpec *p) { return p->record.fulfillmentId.c_str(); }
EXPORT unsigned flxActCommonProdLicSpcTrustFlagsGet(ProductSpec *p) { return p->trust; }
EXPORT unsigned flxActCommonProdLicSpcFulfillmentTypeGet(ProductSpec *p) { return p->record.type; }
EXPORT const char *flxActCommonProdLicSpcProductIdGet(ProductSpec *p) { return p->record.productId.c_str(); }
EXPORT const char *flxActCommonProdLicSpcEntitlementIdGet(ProductSpec *p) { return p->record.entitlementId.c_str(); }
EXPORT const char *flxActCommonProdLicSpcSuiteIdGet(ProductSpec *p) { return p->record.suiteId.c_str(); }
EXPORT const char *flxActCommonProdLicSpcExpDateGet(ProductSpec *p) { return p->record.expiry.c_str(); }
EXPORT unsigned flxActCommonProdLicSpcIsDisabled(ProductSpec *p) { return p->record.disabled ? 1 : 0; }

// ---- Features ----
EXPORT int FNP_InitHandle()
{
	featureHandle = true;
	return FnpSuccess;
}

EXPORT int FNP_CreateJob()
{
	if (!featureHandle)
		return JobHandleNull;
	featureJob = true;
	return FnpSuccess;
}

EXPORT int FNP_SetAttr(const char *path)
{
	if (!path)
		return PointerNull;
	char resolved[PATH_MAX];
	if (!realpath(path, resolved))
		return FnpFailed;
	storageFolder = resolved;
	return FnpSuccess;
}

EXPORT const char *FNP_GetVersion()
{
	return "Brimerel activation stand-in 1.0";
}

EXPORT int FNP_checkout(const char *name, const char *version, int count)
{
	if (!featureJob)
		return JobHandleNull;
	if (!name)
		return PointerNull;
	if (count <= 0)
		return FnpFailed;
	Storage storage = loadStorage();
	time_t now = time(nullptr);
	long long available = 0;
	bool uncounted = false, featureSeen = false;
	for (auto &r : storage.records) {
		if (r.disabled || !storage.valid(r))
			continue;
		for (auto &line : r.featureLines) {
			std::stringstream stream(line);
			string kind, featureName, vendor, offered, expiry, counted;
			if (!(stream >> kind >> featureName >> vendor >> offered >> expiry >> counted) || featureName != name
				|| (kind != "FEATURE" && kind != "INCREMENT") || compareVersions(offered, version ? version : "0") < 0
				|| featureExpired(expiry, now))
				continue;
			long long n = 0;
			if (counted == "uncounted")
				uncounted = true;
			else if (parseNumber(counted, n) && (kind == "INCREMENT" || !featureSeen))
				available += n;  // INCREMENT lines add up; only the first FEATURE line counts
			featureSeen = featureSeen || kind == "FEATURE";
		}
	}
	long long &held = heldFeatures[name];
	if (!uncounted && held + count > available)
		return FnpFailed;
	held += count;
	return FnpSuccess;
}

EXPORT int FNP_checkin(const char *name)
{
	if (!featureJob)
		return JobHandleNull;
	if (!name)
		return PointerNull;
	auto held = heldFeatures.find(name);
	if (held == heldFeatures.end() || held->second == 0)
		return FnpFailed;
	heldFeatures.erase(held);
	return FnpSuccess;
}

// ---- Transactions ----
EXPORT unsigned flxActTransactionGetResult() { return lastResult; }
EXPORT unsigned flxActTransactionGetFunctionId() { return lastFunction; }

EXPORT int flxActTransactionGetError(ActivationError *error)
{
	if (error)
		*error = lastError;
	return lastError.major != NoError;
}

EXPORT int flxActTransactionCreate(ApiHandle *handle, Transaction **transaction, unsigned *result)
{
	int ok = 1;
	if (!handle || !transaction)
		ok = failWith(Base, InvalidParameter);
	else if (!loadStorage().readable)
		ok = failWith(Base, TrustedStorageLoadFailed);
	else {
		*transaction = new Transaction{handle, {}, nullptr, nullptr, ""};
		succeed(Base);
	}
	if (result)
		*result = lastResult;
	return ok;
}

EXPORT int flxActTransactionDestroy(Transaction *transaction)
{
	delete transaction;
	return succeed(Base);
}

EXPORT int flxActTransactionSetCommsAttribute(Transaction *t, int parameter, const char *value)
{
	if (!t || !value)
		return failWith(SetCommsAttribute, InvalidParameter);
	t->comms[parameter] = value;
	return succeed(SetCommsAttribute);
}

EXPORT int flxActTransactionCreateRequest(Transaction *t, const char *reference, Request **request)
{
	if (!t || !request)
		return failWith(CreateRequest, InvalidTransactionHandle);
	t->request = std::make_unique<Request>();
	t->request->id = newId("R-");
	t->request->host = hostName();
	t->request->reference = reference ? reference : "";
	t->response.reset();
	t->matchedStoredId.clear();
	*request = t->request.get();
	return succeed(CreateRequest);
}

EXPORT int flxActTransactionGetRequest(Transaction *t, Request **request)
{
	if (!t || !request)
		return failWith(GetRequest, InvalidTransactionHandle);
	if (!t->request)
		return failWith(GetRequest, RequestNotFound);
	*request = t->request.get();
	return succeed(GetRequest);
}

EXPORT int flxActTranRequestGetVendorDictionary(Request *request, Dictionary **dictionary)
{
	if (!request || !dictionary)
		return failWith(RequestGetVendorDictionary, InvalidRequestHandle);
	*dictionary = &request->vendor;
	return succeed(RequestGetVendorDictionary);
}

EXPORT int flxActTranDictionarySetByKey(Dictionary *dictionary, const char *key, const char *value)
{
	if (!dictionary || !key || !value)
		return failWith(DictionarySetByKey, InvalidPointerParameter);
	dictionary->set(key, value);
	return succeed(DictionarySetByKey);
}

EXPORT int flxActTranRequestAddAction(Request *request, int type, RequestAction **action)
{
	if (!request || !action || type < 1 || type > 3)
		return failWith(RequestAddAction, InvalidParameter);
	request->actions.push_back(std::make_unique<RequestAction>(RequestAction{type, {}}));
	*action = request->actions.back().get();
	return succeed(RequestAddAction);
}

EXPORT int flxActTranRequestGetActionCount(Request *request, int *count)
{
	if (!request || !count)
		return failWith(RequestGetActionCount, InvalidRequestHandle);
	*count = (int)request->actions.size();
	return succeed(RequestGetActionCount);
}

EXPORT int flxActTranRequestGetAction(Request *request, int index, RequestAction **action)
{
	if (!request || !action || index < 0 || (size_t)index >= request->actions.size())
		return failWith(RequestGetAction, InvalidActionIndex);
	*action = request->actions[(size_t)index].get();
	return succeed(RequestGetAction);
}

EXPORT int flxActTranReqActionGetType(RequestAction *action, int *type)
{
	if (!action || !type)
		return failWith(RequestActionGetType, InvalidPointerParameter);
	*type = action->type;
	return succeed(RequestActionGetType);
}

EXPORT int flxActTranReqActionSetAttribute(RequestAction *action, int attribute, const char *value)
{
	if (!action || !value || attribute < 1 || attribute > 7)
		return failWith(RequestActionSetAttribute, InvalidParameter);
	action->attributes[attribute] = value;
	return succeed(RequestActionSetAttribute);
}

EXPORT int flxActTranRequestGetXML(Request *request, const char **xml)
{
	if (!request || !xml)
		return failWith(RequestGetXML, InvalidRequestHandle);
	request->xml = request->toXml();
	Storage storage = loadStorage();
	bool replaced = false;
	for (auto &q : storage.requests)
		if (q.id == request->id) {
			q.xml = request->xml;
			replaced = true;
		}
	if (!replaced)
		storage.requests.push_back({request->id, request->xml});
	disableReturnedFulfillments(storage, *request);
	if (!saveStorage(storage))
		return failWith(RequestGetXML, TrustedStorageSaveFailed);
	*xml = request->xml.c_str();
	return succeed(RequestGetXML);
}

EXPORT int flxActTransactionSend(Transaction *t, StatusCallback callback, void *callerData)
{
	if (!t)
		return failWith(TransactionSend, InvalidTransactionHandle);
	return send(t, callback, callerData);
}

EXPORT int flxActTransactionProcessResponse(Transaction *t, const char *xml)
{
	if (!t || !xml)
		return failWith(ProcessResponse, InvalidParameter);
	return processResponseXml(t, xml, ProcessResponse);
}

EXPORT int flxActTransactionDeleteStoredRequest(Transaction *t)
{
	if (!t)
		return failWith(DeleteStoredRequest, InvalidTransactionHandle);
	Storage storage = loadStorage();
	for (size_t i = 0; i < storage.requests.size(); i++)
		if (storage.requests[i].id == t->matchedStoredId) {
			storage.requests.erase(storage.requests.begin() + (long)i);
			if (!saveStorage(storage))
				return failWith(DeleteStoredRequest, TrustedStorageSaveFailed);
			t->matchedStoredId.clear();
			return succeed(DeleteStoredRequest);
		}
	return failWith(DeleteStoredRequest, RequestNotFound);
}

EXPORT int flxActTransactionGetResponse(Transaction *t, Response **response)
{
	if (!t || !response)
		return failWith(GetResponse, InvalidTransactionHandle);
	if (!t->response)
		return failWith(GetResponse, RequestNotFound);
	*response = t->response.get();
	return succeed(GetResponse);
}

EXPORT int flxActTranResponseGetActionCount(Response *response, int *count)
{
	if (!response || !count)
		return failWith(ResponseGetActionCount, InvalidPointerParameter);
	*count = (int)response->actions.size();
	return succeed(ResponseGetActionCount);
}

EXPORT int flxActTranResponseGetAction(Response *response, int index, ResponseAction **action)
{
	if (!response || !action || index < 0 || (size_t)index >= response->actions.size())
		return failWith(ResponseGetAction, InvalidActionIndex);
	*action = response->actions[(size_t)index].get();
	return succeed(ResponseGetAction);
}

EXPORT int flxActTranRspActionGetType(ResponseAction *action, int *type)
{
	if (!action || !type)
		return failWith(ResponseActionGetType, InvalidPointerParameter);
	*type = action->type;
	return succeed(ResponseActionGetType);
}

EXPORT int flxActTranRspActionGetAttribute(ResponseAction *action, int attribute, const char **value)
{
	if (!action || !value)
		return failWith(ResponseActionGetAttribute, InvalidPointerParameter);
	if (attribute == ResponseFulfillmentIdAttribute)
		*value = action->fulfillmentId.c_str();
	else if (attribute == ResponseReasonAttribute)
		*value = action->reason.c_str();
	else
		return failWith(ResponseActionGetAttribute, InvalidParameter);
	return succeed(ResponseActionGetAttribute);
}

// ---- Returns ----
struct ReturnHandle {
	ApiHandle *api;
	string fulfillmentId;
};

EXPORT unsigned flxActAppReturnCreate(ApiHandle *handle, ReturnHandle **returnHandle)
{
	if (!handle || !returnHandle)
		return 0;
	*returnHandle = new ReturnHandle{handle, ""};
	return 1;
}

EXPORT void flxActAppReturnDelete(ReturnHandle *returnHandle)
{
	delete returnHandle;
}

EXPORT void flxActAppReturnProdLicSpcSet(ReturnHandle *returnHandle, ProductSpec *product)
{
	returnHandle->fulfillmentId = product ? product->record.fulfillmentId : "";
}

EXPORT int flxActAppReturnCancel(ReturnHandle *returnHandle)
{
	Storage storage = loadStorage();
	Record *record = storage.find(returnHandle->fulfillmentId);
	if (!record || !record->disabled) {
		returnHandle->api->fail(CantFind);
		return 0;
	}
	record->disabled = false;
	for (size_t i = storage.requests.size(); i-- > 0;) {
		auto request = Request::fromXml(storage.requests[i].xml);
		for (auto &id : request ? request->returnedFulfillmentIds() : vector<string>())
			if (id == returnHandle->fulfillmentId) {
				storage.requests.erase(storage.requests.begin() + (long)i);
				break;
			}
	}
	if (!saveStorage(storage)) {
		returnHandle->api->fail(LocalRepair, 0, (unsigned)errno);
		return 0;
	}
	return 1;
}
