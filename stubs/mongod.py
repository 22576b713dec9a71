#!/usr/bin/python3
"""Stand-in MongoDB server for JournalDal's tests and example; not MongoDB.

python3-mockupdb speaks the wire protocol and python3-mongomock keeps the databases in memory and
does the queries, aggregation pipelines, updates and indexes. Only the commands that JournalDal's
calls send are answered; any other command gets an error. Run it with Debian's python3:

    /usr/bin/python3 stubs/mongod.py [port]      (port 27017 when not given)
"""
import datetime
import itertools
import signal
import sys

import mongomock
from bson import SON
from mockupdb import MockupDB
from mongomock.filtering import filter_applies
from pymongo.errors import CollectionInvalid

client = mongomock.MongoClient()
connection_ids = itertools.count(1)


def cursor(db, collection, documents):
    return {'cursor': {'id': 0, 'ns': f'{db.name}.{collection}', 'firstBatch': list(documents)}}


def hello(db, cmd):
    # The driver needs maxWireVersion 9 or more, and a connectionId to skip getLastError.
    return {'ismaster': True, 'isWritablePrimary': True, 'helloOk': True,
            'minWireVersion': 0, 'maxWireVersion': 9, 'connectionId': next(connection_ids),
            'maxBsonObjectSize': 16 * 1024 * 1024, 'maxMessageSizeBytes': 48000000,
            'maxWriteBatchSize': 100000, 'localTime': datetime.datetime.utcnow()}


def insert(db, cmd):
    result = db[cmd['insert']].insert_many(cmd['documents'], ordered=cmd.get('ordered', True))
    return {'n': len(result.inserted_ids)}


def update(db, cmd):
    collection = db[cmd['update']]
    matched, modified, upserted = 0, 0, []
    for index, statement in enumerate(cmd['updates']):
        query, change, upsert = statement['q'], statement['u'], statement.get('upsert', False)
        if isinstance(change, list):
            raise NotImplementedError('update pipelines are not supported')
        if any(key.startswith('$') for key in change):
            write = collection.update_many if statement.get('multi') else collection.update_one
            result = write(query, change, upsert=upsert)
        else:
            result = collection.replace_one(query, change, upsert=upsert)
        matched += result.matched_count
        modified += result.modified_count
        if result.upserted_id is not None:
            upserted.append({'index': index, '_id': result.upserted_id})
    reply = {'n': matched + len(upserted), 'nModified': modified}
    if upserted:
        reply['upserted'] = upserted
    return reply


def find(db, cmd):
    found = db[cmd['find']].find(cmd.get('filter', {}), cmd.get('projection'))
    if cmd.get('sort'):
        found = found.sort(list(cmd['sort'].items()))
    found = found.skip(cmd.get('skip', 0)).limit(abs(cmd.get('limit', 0)))
    return cursor(db, cmd['find'], found)


def aggregate(db, cmd):
    return cursor(db, cmd['aggregate'], db[cmd['aggregate']].aggregate(cmd['pipeline']))


def create(db, cmd):
    db.create_collection(cmd['create'])
    return {}


def create_indexes(db, cmd):
    collection = db[cmd['createIndexes']]
    before = len(collection.index_information())
    for index in cmd['indexes']:
        options = {key: value for key, value in index.items() if key != 'key'}
        collection.create_index(list(index['key'].items()), **options)
    return {'numIndexesBefore': before, 'numIndexesAfter': len(collection.index_information())}


def list_indexes(db, cmd):
    name = cmd['listIndexes']
    indexes = [dict(info, name=index, key=SON(info['key']))
               for index, info in db[name].index_information().items()]
    return cursor(db, name, indexes)


def list_collections(db, cmd):
    collections = [{'name': name, 'type': 'collection', 'options': {}, 'info': {'readOnly': False}}
                   for name in db.list_collection_names()]
    wanted = cmd.get('filter') or {}
    return cursor(db, '$cmd.listCollections', [c for c in collections if filter_applies(wanted, c)])


COMMANDS = {'hello': hello, 'isMaster': hello, 'ismaster': hello, 'insert': insert,
            'update': update, 'find': find, 'aggregate': aggregate, 'create': create,
            'createIndexes': create_indexes, 'listIndexes': list_indexes,
            'listCollections': list_collections}


def handle(request):
    name = request.command_name
    command = COMMANDS.get(name)
    if command is None:
        return request.command_err(59, f'no such command: {name}', codeName='CommandNotFound')
    try:
        return request.replies(command(client[request.doc.get('$db', 'admin')], request.doc))
    except CollectionInvalid as error:
        return request.command_err(48, str(error), codeName='NamespaceExists')
    except Exception as error:
        return request.command_err(getattr(error, 'code', None) or 8, f'{type(error).__name__}: {error}')


def main():
    server = MockupDB(port=int(sys.argv[1]) if len(sys.argv) > 1 else 27017)
    server.autoresponds(handle)
    server.run()
    print(f'stand-in MongoDB server at {server.uri}', flush=True)
    try:
        signal.pause()
    except KeyboardInterrupt:
        pass
    server.stop()


if __name__ == '__main__':
    main()
